using System.Linq;
using System.Text.Json;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// Handler for discovering device info and building MDNS registration payload.
    /// Loads device configuration and workplace information at startup or on demand.
    /// Caches ephemeral ID to reuse the same one across registration attempts.
    /// </summary>
    public class DiscoveryHandler : IDiscoveryHandler
    {
        private readonly ILogger<DiscoveryHandler> _logger;
        private readonly DeviceInfoDataProvider _deviceInfoProvider;
        private readonly RegistrationOptions _registrationOptions;
        private readonly IDeviceCompositionProvider _compositionProvider;
        private readonly IGrpcClient _grpcClient;
        private readonly NatsOptions _natsOptions;
        private readonly string _deviceId;
        private readonly string _deviceDataDirectory;
        /// <summary>
        /// Once set, this cached value is returned for the rest of the handler's life. Reads and
        /// writes are guarded by _ephemeralIdLock.
        /// </summary>
        private string? _ephemeralId;
        private readonly object _ephemeralIdLock = new();

        /// <summary>
        /// Initializes a new instance of the DiscoveryHandler class.
        /// </summary>
        /// <param name="logger">Logger for diagnostic messages.</param>
        /// <param name="deviceInfoProvider">Configuration data provider.</param>
        /// <param name="registrationOptions">Registration options for paths.</param>
        /// <param name="grpcClient">gRPC client for peripheral device info queries.</param>
        /// <param name="natsOptions">NATS configuration options.</param>
        /// <param name="deviceId">Device ID (serial number for peripherals or main device ID for compute).</param>
        /// <param name="compositionProvider">Provider for device composition metadata.</param>
        public DiscoveryHandler(
            ILogger<DiscoveryHandler> logger,
            DeviceInfoDataProvider deviceInfoProvider,
            IOptions<RegistrationOptions> registrationOptions,
            IGrpcClient grpcClient,
            IOptions<NatsOptions> natsOptions,
            string deviceId,
            IDeviceCompositionProvider compositionProvider)
        {
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            _deviceInfoProvider = deviceInfoProvider ?? throw new System.ArgumentNullException(nameof(deviceInfoProvider));
            _registrationOptions = registrationOptions?.Value ?? throw new System.ArgumentNullException(nameof(registrationOptions));
            _compositionProvider = compositionProvider ?? throw new System.ArgumentNullException(nameof(compositionProvider));
            _grpcClient = grpcClient ?? throw new System.ArgumentNullException(nameof(grpcClient));
            _natsOptions = natsOptions?.Value ?? throw new System.ArgumentNullException(nameof(natsOptions));
            _deviceId = deviceId ?? throw new System.ArgumentNullException(nameof(deviceId));
            // Resolved once per deviceId. The ephemeral ID and bwpids.txt are both read from this
            // per-device directory.
            _deviceDataDirectory = _registrationOptions.GetDeviceDataDirectory(_deviceId);
        }

        /// <summary>
        /// Builds the discovery info JSON payload by loading device information and workplace IDs.
        /// Called before each registration attempt to ensure fresh data.
        /// 
        /// For compute devices: loads device info from RelayServerConfiguration
        /// For peripheral devices: queries device info via gRPC using the peripheral's serial number
        /// 
        /// Returns a JSON string that can be wrapped in a RegistrationPayload.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>JSON string containing discovery info (device info, EphemeralId, features, WorkplaceInformation, HostDevice).</returns>
        /// <exception cref="System.Exception">Rethrown if the discovery info cannot be built.</exception>
        public async Task<string> BuildDiscoveryInfoAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                _logger.LogDebug("Building discovery info for {_deviceId}", _deviceId);

                // Determine if this is a peripheral device
                var isPeripheral = _registrationOptions.IsPeripheralDevice(_deviceId);

                // Get or generate ephemeral ID (persisted to device-specific directory)
                var ephemeralId = GetOrCreateEphemeralId();

                // Get device info - different source for compute vs peripheral
                string productFamily;
                string modelName;
                string serialNumber;
                string firmwareVersion;
                bool offersWelvitecWorkplaceSupport;

                if (isPeripheral)
                {
                    // For peripherals: query device info via gRPC using serial number
                    _logger.LogDebug("Peripheral device detected. Fetching device info via gRPC for serial: {_deviceId}", _deviceId);
                    var grpcDeviceInfo = await _grpcClient.GetDeviceInfoAsync(_deviceId, ct).ConfigureAwait(false);

                    // A null gRPC reply does not fail discovery. Every field gets a placeholder,
                    // the serial falls back to the requested device ID, and workplace support is
                    // reported as false.
                    if (grpcDeviceInfo == null)
                    {
                        _logger.LogWarning("gRPC GetDeviceInfo returned null for peripheral {_deviceId}. Using defaults.", _deviceId);
                        productFamily = "UNKNOWN";
                        modelName = "UNKNOWN";
                        serialNumber = _deviceId ?? "UNKNOWN";
                        firmwareVersion = "UNKNOWN";
                        offersWelvitecWorkplaceSupport = false;
                    }
                    else
                    {
                        // Convert DeviceInfo proto fields to registration payload format
                        var rawDeviceType = grpcDeviceInfo.DeviceType ?? "UNKNOWN";
                        // The same raw device type feeds two outputs: the composition provider
                        // maps it to a family, and the helper formats it into the display model
                        // name.
                        productFamily = _compositionProvider.ResolveDeviceFamily(rawDeviceType);
                        modelName = ModelNameHelper.FormatDisplayName(rawDeviceType);
                        serialNumber = grpcDeviceInfo.Serial ?? _deviceId ?? "UNKNOWN";
                        firmwareVersion = grpcDeviceInfo.FirmwareVersion ?? "UNKNOWN";
                        // Any peripheral that answers over gRPC is advertised as supporting
                        // workplace registration.
                        offersWelvitecWorkplaceSupport = true; // Peripherals support Welvitec Workplace registration
                        _logger.LogDebug(
                            "Loaded peripheral device info from gRPC: Family={family}, Model={model}, Serial={serial}, FW={fw}",
                            productFamily, modelName, serialNumber, firmwareVersion);
                    }
                }
                else
                {
                    // For compute devices: use config provider (existing behavior)
                    _logger.LogDebug("Compute device detected. Loading device info from config provider.");
                    // Config may not be loaded yet. Each field then falls back independently to
                    // "UNKNOWN", and support falls back to false.
                    var deviceConfig = _deviceInfoProvider.Current;
                    if (deviceConfig == null)
                    {
                        _logger.LogWarning("Device configuration not loaded for {_deviceId}. Using defaults.", _deviceId);
                    }

                    productFamily = deviceConfig?.DeviceInfo?.ProductFamily ?? "UNKNOWN";
                    modelName = deviceConfig?.DeviceInfo?.ModelName ?? "UNKNOWN";
                    serialNumber = deviceConfig?.DeviceInfo?.SerialNumber ?? "UNKNOWN";
                    firmwareVersion = deviceConfig?.DeviceInfo?.FirmwareVersion ?? "UNKNOWN";
                    offersWelvitecWorkplaceSupport = deviceConfig?.Capabilities?.OffersWelvitecWorkplaceSupport ?? false;
                }

                // Load workplace information from bwpids.txt
                var workplaceInfo = await LoadWorkplaceInformationAsync(ct).ConfigureAwait(false);

                // Get compute device info for HostDevice field (used for peripheral device hierarchy)
                object hostDevice;
                if (isPeripheral)
                {
                    // The host name, IP and port describe the machine running this agent, which
                    // acts as the peripheral's host.
                    var (hostName, hostIP, natsPort) = GetComputeDeviceInfo();
                    // The nested object and the two flat *_string fields carry the same name and
                    // IP. Consumers may read either form, so both must be kept in sync.
                    hostDevice = new
                    {
                        host_device = new
                        {
                            host_device_name = hostName,
                            host_device_ip = hostIP,
                            nats_connector_port = natsPort
                        },

                        // Added for compatibility when querying hostdevice as a string.
                        host_device_ip_string = hostIP,
                        host_device_name_string = hostName
                    };
                    _logger.LogDebug("Peripheral {_deviceId} proxied through compute device: Host={host}, IP={ip}, Port={port}",
                        _deviceId, hostName, hostIP, natsPort);
                }
                else
                {
                    // Compute devices still emit the full HostDevice shape, with empty strings and
                    // port 0, so the JSON schema is identical for both device kinds.
                    hostDevice = new { host_device = new { host_device_name = string.Empty, host_device_ip = string.Empty, nats_connector_port = 0 }, host_device_ip_string = string.Empty, host_device_name_string = string.Empty };
                }

                // Build JSON payload manually to preserve contract structure
                var json = JsonSerializer.Serialize(new
                {
                    DeviceType = productFamily,
                    ModelName = modelName,
                    Serial = serialNumber,
                    Version = firmwareVersion,
                    EphemeralId = ephemeralId,
                    Features = new
                    {
                        OffersWelvitecWorkplaceSupport = offersWelvitecWorkplaceSupport
                    },
                    WorkplaceInformation = workplaceInfo,
                    HostDevice = hostDevice
                }, new JsonSerializerOptions { WriteIndented = false });

                _logger.LogInformation("Built discovery info for {_deviceId}: {size} bytes", _deviceId, json.Length);
                return json;
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error building discovery info for {_deviceId}", _deviceId);
                // The error is logged and rethrown so the caller decides whether to retry
                // registration.
                throw;
            }
        }

        /// <summary>
        /// Gets or creates a device-specific ephemeral ID that persists across registration attempts.
        /// This ensures the same ephemeral ID is reused when the agent retries or restarts.
        /// Stored in device-specific directory to prevent conflicts with other devices.
        /// </summary>
        public string GetOrCreateEphemeralId()
        {
            // The lock ensures that concurrent first calls create and persist only one ID. File
            // I/O runs inside the lock.
            lock (_ephemeralIdLock)
            {
                // The in-memory value takes precedence, so later edits to the file are not picked
                // up by this instance.
                if (!string.IsNullOrEmpty(_ephemeralId))
                    return _ephemeralId;

                // Load from the device-specific directory, or generate once, cache in memory and persist
                try
                {
                    var ephemeralIdPath = System.IO.Path.Combine(_deviceDataDirectory, RegistrationFileNames.EphemeralId);
                    if (System.IO.File.Exists(ephemeralIdPath))
                    {
                        var existingId = System.IO.File.ReadAllText(ephemeralIdPath).Trim();
                        // An empty or whitespace-only file is treated like a missing one: a new
                        // GUID is generated and overwrites it.
                        if (!string.IsNullOrWhiteSpace(existingId))
                        {
                            _logger.LogDebug("Loaded existing ephemeral ID from {path} for device {deviceId}", ephemeralIdPath, _deviceId);
                            _ephemeralId = existingId;
                            return _ephemeralId;
                        }
                    }
                    
                    // Generate new ephemeral ID and persist it
                    _ephemeralId = System.Guid.NewGuid().ToString();
                    // CreateDirectory does nothing if the directory already exists. It must run
                    // before the write, because a first-time device has no directory yet.
                    System.IO.Directory.CreateDirectory(_deviceDataDirectory);
                    System.IO.File.WriteAllText(ephemeralIdPath, _ephemeralId);
                    _logger.LogInformation("Generated and persisted new ephemeral ID for device {deviceId}: {id}", _deviceId, _ephemeralId);
                    return _ephemeralId;
                }
                catch (System.Exception ex)
                {
                    // If reading or writing fails, the fallback GUID is cached only in memory. A
                    // restart will then produce a different ephemeral ID.
                    _logger.LogWarning(ex, "Failed to load/generate ephemeral ID from file for device {deviceId}. Using in-memory GUID.", _deviceId);
                    _ephemeralId = System.Guid.NewGuid().ToString();
                    return _ephemeralId;
                }
            }
        }

        /// <summary>
        /// Loads workplace information from the device-specific bwpids.txt file.
        /// Returns null if the file is missing, incomplete or cannot be read.
        /// 
        /// bwpids.txt format:
        ///   Line 1: DeviceId
        ///   Line 2: OrgId
        ///   Line 3: LocationId
        /// 
        /// A missing file means the device may not be registered yet.
        /// </summary>
        public async Task<WorkplaceInformation?> LoadWorkplaceInformationAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                // Load workplace information from device-specific ID file
                var idFilePath = System.IO.Path.Combine(_deviceDataDirectory, RegistrationFileNames.BwpIds);
                if (!System.IO.File.Exists(idFilePath))
                {
                    // File hasn't been created yet - device registration may not have succeeded
                    _logger.LogDebug("bwpids.txt not found at {path} for device {deviceId}. Device may not be registered yet.", idFilePath, _deviceId);
                    return null;
                }

                // Blank lines are skipped before indexing, so the positions DeviceId, OrgId and
                // LocationId count only non-blank lines.
                var lines = (await System.IO.File.ReadAllLinesAsync(idFilePath, ct).ConfigureAwait(false))
                    .Select(l => l.Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToArray();

                // Fewer than three non-blank lines yields null rather than a partial record. Lines
                // beyond the third are ignored.
                if (lines.Length < 3)
                {
                    _logger.LogWarning("bwpids.txt exists but has fewer than 3 lines for device {deviceId}. Expected: DeviceId, OrgId, LocationId. Found {count} lines.", _deviceId, lines.Length);
                    return null;
                }

                var info = new WorkplaceInformation
                {
                    DeviceId = lines[0],
                    OrgId = lines[1],
                    LocationId = lines[2]
                };

                _logger.LogDebug("Loaded workplace information for device {deviceId}: DeviceId={wpDeviceId}, OrgId={orgId}, LocationId={locationId}", _deviceId, info.DeviceId, info.OrgId, info.LocationId);
                return info;
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load workplace information from bwpids.txt for device {deviceId}", _deviceId);
                return null;
            }
        }

        /// <summary>
        /// Discovers the compute device (the "host device") information.
        /// Returns the host device name, IP address, and NATSConnector port.
        /// This is used for peripheral devices to register their hierarchy relationship.
        /// 
        /// NOTE: Uses the AgentManager's OWN NATS URL for publishing registrations,
        /// NOT the device's Workplace-provisioned NATS URL.
        /// </summary>
        private (string hostName, string hostIP, int natsPort) GetComputeDeviceInfo()
        {
            var hostName = string.Empty;
            var hostIP = string.Empty;
            // 4222 is kept whenever NatsUrl is empty or its port cannot be parsed.
            var natsPort = 4222;

            try
            {
                // Get local hostname
                hostName = System.Net.Dns.GetHostName();

                // Get local IP address
                hostIP = GetLocalIPAddress() ?? "127.0.0.1";

                // Get NATS port from AgentManager's OWN NATS configuration (where registrations are published)
                // NOT from device's Workplace NATS configuration
                if (!string.IsNullOrWhiteSpace(_natsOptions.NatsUrl))
                {
                    // Parse NATS URL to extract port (e.g., nats://localhost:4222 -> 4222)
                    var url = _natsOptions.NatsUrl;
                    if (url.StartsWith("nats://", System.StringComparison.OrdinalIgnoreCase))
                    {
                        url = url.Substring(7); // Remove "nats://"
                    }

                    var parts = url.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[1], out var port))
                    {
                        natsPort = port;
                    }
                }

                _logger.LogDebug("Compute device info resolved: Host={host}, IP={ip}, Port={port}", hostName, hostIP, natsPort);
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "Failed to resolve compute device info. Using defaults.");
                // On failure the port is not reset; it keeps whatever was parsed before the
                // exception, or 4222.
                hostName = "localhost";
                hostIP = "127.0.0.1";
            }

            return (hostName, hostIP, natsPort);
        }

        /// <summary>
        /// Gets the local IP address of the machine (non-loopback preferred).
        /// </summary>
        private string? GetLocalIPAddress()
        {
            try
            {
                // First, try to find a network interface that's Up and not loopback
                foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                                 ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    var ipv4Addresses = ipProperties.UnicastAddresses
                        .Where(addr => addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                       !System.Net.IPAddress.IsLoopback(addr.Address))
                        .ToList();

                    // Within an interface, any non-link-local (169.254.x.x) IPv4 address is
                    // preferred, with a link-local one as the fallback. The first interface in
                    // enumeration order that has any IPv4 address wins.
                    var selectedIP = ipv4Addresses.FirstOrDefault(addr =>
                        !addr.Address.ToString().StartsWith("169.254"))
                        ?? ipv4Addresses.FirstOrDefault();

                    if (selectedIP != null)
                    {
                        return selectedIP.Address.ToString();
                    }
                }

                // Fallback: use DNS to get the first non-loopback IPv4 address
                var hostEntry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                var firstIP = hostEntry.AddressList.FirstOrDefault(addr =>
                    addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !System.Net.IPAddress.IsLoopback(addr));

                return firstIP?.ToString();
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "Failed to determine local IP address.");
                // Returning null lets the caller substitute its loopback default.
                return null;
            }
        }
    }
}
