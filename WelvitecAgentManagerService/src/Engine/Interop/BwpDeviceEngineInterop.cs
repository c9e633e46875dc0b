using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// P/Invoke declarations for the BWP Device Engine C library.
/// Maps to native functions in bwpdeviceengine-1.2.0.dll/libbwpdeviceengine-1.2.0.so
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Library name without extension; the runtime resolves the platform-specific file name.
    /// </summary>
    private const string DllName = "bwpdeviceengine-1.2.0";

    // Result constants
    public const int BWP_DEVENG_RET_SUCCESS = 0;
    /// <summary>
    /// Native calls return 0 on success and -1 on failure; check every result.
    /// </summary>
    public const int BWP_DEVENG_RET_ERROR = -1;

    // Log Level enumeration (matches BWP_DEVENG_LOG_LEVEL_* enum in bwp_device_engine_c.h)
    public enum LogLevel
    {
        /// <summary>
        /// Values must match the native enum, so do not reorder or renumber them.
        /// </summary>
        Error = 0,
        Warning = 1,
        Info = 2,
        Debug = 3
    }

    // Log callback delegate - called by BWP engine for all log output
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(LogLevel level, IntPtr levelString, IntPtr message);

    // Log functions
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void bwp_deveng_set_log_fn(LogCallback logFn);

    /// <summary>
    /// Sets the native-side log threshold independently of the managed logger.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void bwp_deveng_set_log_level(LogLevel level);

    /// <summary>
    /// Reads back the threshold set in the native engine.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern LogLevel bwp_deveng_get_log_level();
}
