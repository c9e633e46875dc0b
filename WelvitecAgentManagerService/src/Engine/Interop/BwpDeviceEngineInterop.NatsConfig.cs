using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// NATS configuration functions for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// NATS configuration structure (16 fields).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NatsConfig
    {
        /// <summary>
        /// String fields are pointers to native strings that must remain valid during the connect
        /// call.
        /// </summary>
        public IntPtr url;
        public IntPtr name;
        public IntPtr user;
        public IntPtr password;
        public IntPtr token;
        public IntPtr nkey_seed;
        /// <summary>
        /// Timing fields are in milliseconds.
        /// </summary>
        public int connect_timeout_ms;
        public int reconnect_wait_ms;
        public int max_reconnects;
        public int ping_interval_ms;
        public int max_pings_out;
        public IntPtr ca_file;
        public IntPtr cert_file;
        public IntPtr key_file;
        /// <summary>
        /// Integer flags are used instead of bool to match the C layout, where nonzero means true.
        /// </summary>
        public int verify_tls;
        public int allow_reconnect;
    }

    // NATS configuration
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern NatsConfig bwp_deveng_nats_config_default();
}
