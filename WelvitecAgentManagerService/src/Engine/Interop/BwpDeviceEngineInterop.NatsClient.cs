using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// NATS client lifecycle functions for the BWP Device Engine C library.
/// Manages connection, disconnection, and connection status.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Passes the config by reference; start from bwp_deveng_nats_config_default and override
    /// fields.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_nats_client_connect(
        IntPtr engine,
        ref NatsConfig natsConfig);

    /// <summary>
    /// Disconnects the engine's own NATS client, which is separate from the managed NATS client.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_nats_client_disconnect(IntPtr engine);

    /// <summary>
    /// The connected flag comes back through the out parameter, nonzero meaning connected; the
    /// return value only reports call success.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int bwp_deveng_nats_client_is_connected(
        IntPtr engine,
        out int isConnectedOut);
}
