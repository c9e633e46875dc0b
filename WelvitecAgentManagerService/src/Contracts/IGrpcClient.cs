namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Interface for gRPC client operations with the USB device service.
/// This abstraction allows for mocking in tests and decouples agents from concrete gRPC details.
/// </summary>
public interface IGrpcClient
{
    /// <summary>
    /// Lists all USB devices currently connected to the gateway.
    /// Returns only essential identification data (serial + orientation).
    /// </summary>
    public Task<global::UsbManager.ListDevicesResponse> ListDevicesAsync(CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Gets full device information for a specific device by serial number.
    /// Returns comprehensive details including stats and configuration.
    /// </summary>
    public Task<global::UsbManager.DeviceInfo> GetDeviceInfoAsync(
        string serial, CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Watches for device attach/detach events across all USB devices.
    /// Streams events in real-time.
    /// </summary>
    public IAsyncEnumerable<global::UsbManager.DevicesChangedEvent> WatchDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Watches for settings/stats change events from a specific USB device.
    /// Streams events in real-time as settings or device stats change.
    /// </summary>
    public IAsyncEnumerable<global::UsbManager.SettingsEvent> WatchSettingsAsync(string serial, CancellationToken ct = default);

    /// <summary>
    /// Updates device firmware by installing the provided firmware archive on all connected UVC devices.
    /// Streams progress updates as each device is processed.
    /// </summary>
    public IAsyncEnumerable<global::UsbManager.FirmwareUpdateProgress> UpdateFirmwareAsync(
        string serial, string archivePath, CancellationToken ct = default);

    /// <summary>
    /// Fetches all device settings (static configuration).
    /// ETag uses format: v{N}-{hash16}, computed on current settings value and type metadata.
    /// </summary>
    public Task<global::UsbManager.GetAllSettingsResponse> GetAllSettingsAsync(
        string serial, CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Get a single setting by key.
    /// </summary>
    public Task<global::UsbManager.GetSettingResponse> GetSettingAsync(
        string serial, string key, CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Set multiple settings at once.
    /// </summary>
    public Task<global::UsbManager.SetSettingsResponse> SetSettingsAsync(
        string serial, string settingsJson, CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Execute a device command (factory_reset | reboot).
    /// </summary>
    public Task<global::UsbManager.ExecuteCommandResponse> ExecuteCommandAsync(
        string serial, global::UsbManager.DeviceCommand command, CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Probes whether the gRPC server answers, returning false rather than throwing when it does
    /// not; a null timeout leaves the probe duration to the implementation.
    /// </summary>
    public Task<bool> EnsureServerAvailableAsync(TimeSpan? probeTimeout = null, CancellationToken ct = default);
}
