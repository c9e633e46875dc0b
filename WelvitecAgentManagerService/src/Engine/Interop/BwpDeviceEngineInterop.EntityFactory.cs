/*
 * Declares native calls that create an entity from a serialized buffer, attach components to it
 * and destroy it. Each returns an int status.
 */
using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// Entity factory and component factory functions for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// size is entityData's byte length, numConformances counts the conformances array, and
    /// entityOut receives the native handle.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_entity_create(
        IntPtr entityData,
        nuint size,
        IntPtr applicationKey,
        IntPtr conformances,
        nuint numConformances,
        out IntPtr entityOut);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_entity_destroy(IntPtr entity);

    /// <summary>
    /// Attaches a component handle to the entity; returns an int status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_entity_add_component(IntPtr entity, IntPtr component);
}
