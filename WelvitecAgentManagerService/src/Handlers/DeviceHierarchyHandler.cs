using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// Handler for publishing device hierarchy information via NATS.
    /// Constructs Device hierarchy according to the specification and publishes to appropriate subjects.
    /// </summary>
    public class DeviceHierarchyHandler : IDeviceHierarchyHandler
    {
        private readonly ILogger<DeviceHierarchyHandler> _logger;
        private readonly INatsClientManager _natsClient;
        private readonly DeviceContext _deviceContext;
        private readonly RegistrationOptions _registrationOptions;

        /// <summary>
        /// Construction throws unless the device context is a peripheral, so
        /// PublishDeviceHierarchyAsync never runs for a compute device. All four dependencies are
        /// also required to be non-null.
        /// </summary>
        public DeviceHierarchyHandler(
            ILogger<DeviceHierarchyHandler> logger,
            INatsClientManager natsClient,
            DeviceContext deviceContext,
            IOptions<RegistrationOptions> registrationOptions)
        {
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            _natsClient = natsClient ?? throw new System.ArgumentNullException(nameof(natsClient));
            _deviceContext = deviceContext ?? throw new System.ArgumentNullException(nameof(deviceContext));
            _registrationOptions = registrationOptions?.Value ?? throw new System.ArgumentNullException(nameof(registrationOptions));

            // This handler is only for peripherals
            if (!_deviceContext.IsPeripheral)
            {
                throw new System.InvalidOperationException(
                    $"DeviceHierarchyHandler is only valid for peripheral devices. Device {_deviceContext.SerialNumber} is not a peripheral.");
            }
        }

        /// <summary>
        /// Builds and publishes the device hierarchy message for this peripheral device.
        /// </summary>
        public async Task PublishDeviceHierarchyAsync(CancellationToken ct)
        {
            // Get the peripheral's device ID
            var peripheralDeviceId = _deviceContext.GetEffectiveId();
            // A missing or whitespace-only peripheral ID logs a warning and returns without
            // publishing or throwing, so the caller simply carries on.
            if (string.IsNullOrWhiteSpace(peripheralDeviceId))
            {
                _logger.LogWarning(
                    "Cannot publish device hierarchy: peripheral {Serial} has no device ID.",
                    _deviceContext.SerialNumber);
                return;
            }

            // Get the parent device ID (determines hierarchy) from the compute device's bwpids.txt
            string? parentDeviceId = GetComputeDeviceId();

            // Until the compute device's bwpids.txt exists and has a non-blank line, nothing is
            // published. The caller has to invoke this again later to get a hierarchy out.
            if (string.IsNullOrWhiteSpace(parentDeviceId))
            {
                _logger.LogWarning(
                    "Cannot publish device hierarchy for peripheral {Serial}: unable to determine parent/compute device ID.",
                    _deviceContext.SerialNumber);
                return;
            }

            // Construct the device hierarchy message
            var hierarchyMessage = BuildDeviceHierarchyMessage(peripheralDeviceId, parentDeviceId);

            // Serialize to bytes
            var messageBytes = hierarchyMessage.ToByteArray();

            // Publish to the device hierarchy subject
            var subject = TopicBuilder.DeviceHierarchy(peripheralDeviceId);
            // The subject is keyed by the peripheral's ID, not the parent's. Publish failures and
            // cancellation are not caught here; they propagate to the caller.
            await _natsClient.PublishAsync(subject, messageBytes, ct).ConfigureAwait(false);

            _logger.LogDebug(
                "Published device hierarchy for peripheral {PeripheralDeviceId} (Serial: {Serial}). Parent device: {ParentDeviceId}. Subject: {Subject}",
                peripheralDeviceId,
                _deviceContext.SerialNumber,
                parentDeviceId,
                subject);
        }

        /// <summary>
        /// Constructs the DeviceHierarchy protobuf message.
        /// </summary>
        private Biampworkplace.Device.Common.V1.DeviceHierarchy BuildDeviceHierarchyMessage(
            string peripheralDeviceId,
            string parentDeviceId)
        {
            // The header identifies the peripheral itself, with IdType telling receivers that Id
            // holds a device ID. The parent appears only in ParentDeviceId.
            return new Biampworkplace.Device.Common.V1.DeviceHierarchy
            {
                Header = new Biampworkplace.Device.Core.V1.PublicationHeader
                {
                    Id = peripheralDeviceId,
                    IdType = "device_id",
                    Service = "common",
                },
                ParentDeviceId = parentDeviceId
            };
        }

        /// <summary>
        /// Gets the compute device ID (the parent/host device) from bwpids.txt file.
        /// This is used as the parent device ID in the hierarchy.
        /// </summary>
        private string? GetComputeDeviceId()
        {
            // Every failure path returns null, so a read problem turns into a skipped publish
            // rather than an exception.
            try
            {
                // Try to read compute device ID from bwpids.txt
                var bwpidsPath = System.IO.Path.Combine(_registrationOptions.DataDirectory, RegistrationFileNames.BwpIds);
                // This reads the shared DataDirectory file, not a per-device directory, since the
                // parent is the compute device's own registration ID.
                if (!System.IO.File.Exists(bwpidsPath))
                {
                    // This is expected if compute device hasn't been registered yet
                    _logger.LogDebug(
                        "Compute device bwpids.txt not found at {Path}. Compute device may not be registered yet.",
                        bwpidsPath);
                    return null;
                }

                // Lines are trimmed and blank ones dropped, so the ID is the first non-blank line.
                // For example, "\n  abc \nxyz" yields "abc".
                var lines = System.IO.File.ReadAllLines(bwpidsPath)
                    .Select(l => l.Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToArray();

                // First line should be the device ID (compute device)
                if (lines.Length >= 1)
                {
                    var computeDeviceId = lines[0];
                    _logger.LogDebug(
                        "Resolved compute/parent device ID: {DeviceId} from {Path}",
                        computeDeviceId, bwpidsPath);
                    return computeDeviceId;
                }

                _logger.LogWarning(
                    "Compute device bwpids.txt at {Path} is empty or invalid.",
                    bwpidsPath);
                return null;
            }
            catch (System.Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error reading compute device ID from bwpids.txt");
                return null;
            }
        }
    }
}
