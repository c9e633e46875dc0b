using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// Destroy and entity report route functions for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    // Engine destroy
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_destroy(IntPtr engine);

    // Engine tick (must be called periodically)
    // Returns: BWP_DEVENG_RET_SUCCESS (0) or BWP_DEVENG_RET_ERROR (-1)
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_tick(IntPtr engine, uint elapsedMs);

    // Entity report route management
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_set_entity_report_route(
        IntPtr engine,
        IntPtr entityReportRoute);
}
