/*
 * Declares native calls that register and unregister entities on an engine handle, between a start
 * call and a conclude call. Each returns the library's int status.
 */
using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// Entity registration change lifecycle functions.
/// Wraps registration in change_begin/conclude to batch notifications.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Opens the batch; call this before any register or unregister call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_start_entity_registration_change(IntPtr engine);

    /// <summary>
    /// Closes the batch opened by the start call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_conclude_entity_registration_change(IntPtr engine);

    /// <summary>
    /// engine is the handle bwp_deveng_create writes to engineOut, and entity comes from
    /// bwp_deveng_entity_create.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_register_entity(
        IntPtr engine,
        IntPtr entity);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_unregister_entity(
        IntPtr engine,
        IntPtr entity);
}
