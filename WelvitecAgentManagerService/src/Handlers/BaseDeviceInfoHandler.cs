using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Microsoft.Extensions.Logging;
using Biampworkplace.Device.Common.V1;
using Biampworkplace.Device.Core.V1;
using Google.Protobuf;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Base device information handler with common NATS publishing logic.
///
/// DESIGN PATTERN RATIONALE:
/// This base class implements the Template Method pattern to eliminate code duplication
/// across device info handlers (MTR, Zoom). Common logic includes:
/// - NATS connection validation
/// - Protobuf serialization and size validation
/// - Error handling and structured logging
/// - Subject/topic building via TopicBuilder
///
/// Derived classes implement device-specific logic:
/// - GetDeviceDataAsync(): Retrieves device-specific properties
/// - GetProductRevision(): Returns device firmware/revision
/// - GetDeviceType(): Identifies device type for logging/routing
///
/// THREAD SAFETY:
/// PublishDeviceInfoAsync() may be called from multiple threads concurrently.
/// - NATS client is thread-safe (handles synchronization)
/// - GetDeviceDataAsync() implementations must be thread-safe
/// - No shared mutable state in handler instances
/// </summary>
public abstract class BaseDeviceInfoHandler : IDeviceInfoHandler
{
    protected readonly ILogger _logger;
    protected readonly INatsClientManager _natsClient;

    // NATS JetStream max payload: 1 MB (1,048,576 bytes).
    // Serialized DeviceInfo messages are well under this limit in normal operation.
    // If exceeded, publish is skipped and error is logged — truncation would corrupt the protobuf payload.
    private const int MaxNatsPayloadBytes = 1_048_576;

    /// <summary>
    /// Retrieves device-specific data needed to populate DeviceInfo.
    /// Derived classes must implement this to provide device-specific properties.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>DeviceData record containing device identification and version info</returns>
    protected abstract Task<DeviceData?> GetDeviceDataAsync(CancellationToken ct);

    /// <summary>
    /// Gets the firmware/product revision string for this device.
    /// Examples: "TR-1T-FW04.0404.1200N"/"TR-1T-FW04.0404.1200P", "2.1.0+abc123"
    /// </summary>
    protected abstract string GetProductRevision();

    /// <summary>
    /// Gets the device architecture string (e.g., "x86_64" or "arm64").
    /// </summary>
    protected abstract string GetDeviceArchitecture();

    /// <summary>
    /// Gets the device type identifier (e.g., "MTR", "Zoom").
    /// Used for logging and NATS routing.
    /// </summary>
    protected abstract string GetDeviceType();

    /// <summary>
    /// Initializes a new instance of the base device info handler.
    /// </summary>
    /// <param name="logger">Logger for this handler</param>
    /// <param name="natsClient">NATS client for publishing</param>
    protected BaseDeviceInfoHandler(ILogger logger, INatsClientManager natsClient)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _natsClient = natsClient ?? throw new ArgumentNullException(nameof(natsClient));
    }

    /// <summary>
    /// Publishes device information to NATS bus.
    /// Template method that delegates device-specific work to derived classes.
    /// </summary>
    /// <param name="ct">Cancellation token for graceful shutdown</param>
    public async Task PublishDeviceInfoAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation is checked before each expensive stage, so a stop request during data
            // retrieval skips serialization and publishing.
            ct.ThrowIfCancellationRequested();

            // Get device-specific data from derived class
            var deviceData = await GetDeviceDataAsync(ct);

            // Derived handler owns lifecycle: if data is unavailable, skip this cycle explicitly.
            if (deviceData is null)
            {
                _logger.LogWarning("Device data not available for {DeviceType}, skipping publish.", GetDeviceType());
                return;
            }

            ct.ThrowIfCancellationRequested();

            // Validate and normalize device data
            deviceData = ValidateDeviceData(deviceData);

            // Build DeviceInfo protobuf message
            var deviceInfo = BuildDeviceInfo(deviceData);

            // Serialize and validate size
            var serialized = SerializeDeviceInfo(deviceInfo);
            ValidateMessageSize(serialized);

            ct.ThrowIfCancellationRequested();

            // Build NATS subject and publish
            var subject = TopicBuilder.DeviceInfo(deviceData.DeviceId);
            // PublishToNatsAsync returns quietly when disconnected, so the debug log below runs
            // even when nothing was sent.
            await PublishToNatsAsync(subject, serialized, ct);

            _logger.LogDebug(
                "Published {DeviceType} device info for DeviceId={DeviceId}, Serial={Serial} to {Subject}",
                GetDeviceType(), deviceData.DeviceId, deviceData.SerialNumber, subject);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation("Device info publish cancelled for {DeviceType}", GetDeviceType());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publishing device info for {DeviceType}", GetDeviceType());
            throw;
        }
    }

    /// <summary>
    /// Validates device data and ensures non-empty values.
    /// Ensures required DeviceId exists and supplies defaults only for key device metadata fields.
    /// </summary>
    protected virtual DeviceData ValidateDeviceData(DeviceData data)
    {
        if (string.IsNullOrWhiteSpace(data.DeviceId))
        {
            throw new InvalidOperationException($"{GetDeviceType()} returned empty DeviceId");
        }

        // The "with" expression copies the record and leaves the input unchanged. Only the four
        // listed fields get defaults. DeviceId is never defaulted and must be supplied.
        return data with
        {
            ProductFamily = string.IsNullOrWhiteSpace(data.ProductFamily) ? "UNKNOWN" : data.ProductFamily,
            ProductModel = string.IsNullOrWhiteSpace(data.ProductModel) ? "UNKNOWN" : data.ProductModel,
            SerialNumber = string.IsNullOrWhiteSpace(data.SerialNumber) ? "UNKNOWN" : data.SerialNumber,
            FirmwareVersion = string.IsNullOrWhiteSpace(data.FirmwareVersion) ? "0.0.0" : data.FirmwareVersion,
        };
    }

    /// <summary>
    /// Builds the DeviceInfo protobuf message from device data.
    /// Derived classes may override to add device-specific supported commands.
    /// </summary>
    /// <param name="deviceData">Device information</param>
    /// <returns>Populated DeviceInfo protobuf message</returns>
    protected virtual DeviceInfo BuildDeviceInfo(DeviceData deviceData)
    {
        var publicationHeader = new PublicationHeader
        {
            Id = deviceData.DeviceId,
            IdType = "device_id",
            OrgId = GetOrgId()
        };

        var statusHeader = new StatusHeader
        {
            Header = publicationHeader,
            StatusType = "deviceInfo"
        };

        var deviceInfo = new DeviceInfo
        {
            Header = statusHeader,
            ProductFamily = deviceData.ProductFamily,
            ProductModel = deviceData.ProductModel,
            ProductRevision = GetProductRevision(),
            FirmwareVersion = deviceData.FirmwareVersion,
            SerialNumber = deviceData.SerialNumber,
            DeviceDescription = GetDeviceDescription(),
            DeviceArchitecture = GetDeviceArchitecture()
        };

        // Runs last, so overrides see a fully populated message and can append commands to it.
        AddSupportedCommands(deviceInfo);

        return deviceInfo;
    }

    /// <summary>
    /// Serializes DeviceInfo protobuf to bytes.
    /// </summary>
    /// <param name="deviceInfo">Message to serialize</param>
    /// <returns>Serialized bytes</returns>
    /// <exception cref="InvalidOperationException">Thrown if serialization fails</exception>
    protected virtual byte[] SerializeDeviceInfo(DeviceInfo deviceInfo)
    {
        try
        {
            return deviceInfo.ToByteArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to serialize DeviceInfo for {DeviceType}", GetDeviceType());
            throw new InvalidOperationException($"Serialization failed for {GetDeviceType()}", ex);
        }
    }

    /// <summary>
    /// Validates that serialized message is within NATS JetStream size limits.
    /// </summary>
    /// <param name="data">Serialized message bytes</param>
    /// <exception cref="InvalidOperationException">Thrown if message exceeds 1MB limit</exception>
    protected virtual void ValidateMessageSize(byte[] data)
    {
        // A payload of exactly 1,048,576 bytes is allowed. Only sizes above that limit throw.
        if (data.Length > MaxNatsPayloadBytes)
        {
            _logger.LogError(
                "Serialized DeviceInfo exceeds NATS max payload: {Size} bytes (max: {Max})",
                data.Length, MaxNatsPayloadBytes);
            throw new InvalidOperationException($"Message too large: {data.Length} bytes");
        }
    }

    /// <summary>
    /// Publishes serialized message to NATS, checking connection state first.
    /// </summary>
    /// <param name="subject">NATS subject</param>
    /// <param name="data">Serialized message bytes</param>
    /// <param name="ct">Cancellation token</param>
    protected virtual async Task PublishToNatsAsync(string subject, byte[] data, CancellationToken ct)
    {
        if (!_natsClient.IsConnected)
        {
            _logger.LogWarning("NATS client not connected for {DeviceType}. Skipping publish.", GetDeviceType());
            return;
        }

        try
        {
            await _natsClient.PublishAsync(subject, data, ct);
        }
        catch (ObjectDisposedException)
        {
            _logger.LogWarning(
                "NATS client disposed during publish for {DeviceType}. Service may be shutting down.",
                GetDeviceType());
        }
    }

    /// <summary>
    /// The device's organisation, from its registration; set by the handler factory.
    /// </summary>
    public string OrgId { get; set; } = string.Empty;

    /// <summary>
    /// Gets the organization ID for device ownership.
    /// Default implementation returns <see cref="OrgId"/>.
    /// </summary>
    protected virtual string GetOrgId() => OrgId;

    /// <summary>
    /// Gets the device description string.
    /// Default implementation returns empty string.
    /// </summary>
    protected virtual string GetDeviceDescription() => "";

    /// <summary>
    /// Adds supported commands to the device info message.
    /// Default implementation does nothing - override in derived classes if needed.
    /// </summary>
    /// <param name="deviceInfo">Device info message being built</param>
    protected virtual void AddSupportedCommands(DeviceInfo deviceInfo)
    {
    }
}
