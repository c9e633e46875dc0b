using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// SetupChangeListener/TeardownChangeListener callbacks.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Notification that the engine has started listening for entity changes.
    /// </summary>
    /// <param name="context">...the context pointer registered for the callbacks.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SetupChangeListenerCallback(IntPtr context);

    /// <summary>
    /// Notification that the engine has stopped listening for entity changes.
    /// </summary>
    /// <param name="context">...the context pointer registered for the callbacks.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int TeardownChangeListenerCallback(IntPtr context);
}
