using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// CollectCurrentValue callback delegate for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Callback invoked when BWP engine polls for current value (outbound BWP engine → native).
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int CollectCurrentValueCallback(IntPtr context);
}
