using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// SetValue callback and value component callbacks structures.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Callback invoked when BWP engine requests component set (inbound BWP engine → native).
    /// Parameters: payload_data, size
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SetValueCallback(IntPtr context, IntPtr payloadData, nuint size);

    /// <summary>
    /// Value component callbacks structure.
    /// Matches DmpEntityValueComponentCallbacksInternal from bwpdeviceengine.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ValueComponentCallbacks
    {
        /// <summary>
        /// Opaque pointer handed back to every callback so that it can find its managed component.
        /// </summary>
        public IntPtr context;
        /// <summary>
        /// Each remaining field is a native function pointer; the delegates behind them must stay
        /// alive while the component exists.
        /// </summary>
        public IntPtr get_initial_report_value;    // GetInitialReportValueCallback
        public IntPtr collect_current_value;        // CollectCurrentValueCallback
        public IntPtr set_value;                    // SetValueCallback
        public IntPtr setup_change_listener;        // SetupChangeListenerCallback
        public IntPtr teardown_change_listener;     // TeardownChangeListenerCallback
    }
}
