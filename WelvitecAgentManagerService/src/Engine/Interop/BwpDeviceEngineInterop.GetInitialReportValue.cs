using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// GetInitialReportValue callback delegate for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Callback invoked when BWP engine needs initial value (registration-time).
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr GetInitialReportValueCallback(IntPtr context, out nuint sizeOut);
}
