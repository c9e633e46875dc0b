/*
 * Declares native calls to create a value component, destroy it and push its current value.
 * Creation takes serialized component data and counted arrays of routes, groups and conformances.
 * It also takes a callbacks pointer, and the handle comes back through componentOut.
 */
using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// Imports for Value components only (Number, String, Enum, Boolean).
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    // Value components only
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_value_component_create(
        IntPtr valueComponentData,
        nuint size,
        IntPtr applicationKey,
        IntPtr routes,
        nuint numRoutes,
        IntPtr groups,
        nuint numGroups,
        IntPtr conformances,
        nuint numConformances,
        IntPtr callbacks,
        out IntPtr componentOut);

    /// <summary>
    /// Frees the native component identified by the handle from componentOut.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_value_component_destroy(IntPtr component);

    /// <summary>
    /// Pushes size bytes from payloadData as the component's current value to the engine; returns
    /// an int status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_value_component_notify_current_value(
        IntPtr component,
        IntPtr payloadData,
        nuint size);
}
