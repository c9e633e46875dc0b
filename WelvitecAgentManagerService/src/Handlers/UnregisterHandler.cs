/*
 * Handles an unregister message for one device in three steps. It parses the payload as an
 * UnregisterRequest, removes the device's local registration data, then replies on replyTo with an
 * UnregisterResponse carrying an empty header. For a peripheral the whole data directory is
 * deleted. For any other device only the configured required files plus the ephemeral ID file are
 * deleted, and the directory stays. Deletion errors are caught inside the delete step and do not
 * block the reply, while any other exception, such as a parse failure, is logged and not rethrown.
 */
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Biampworkplace.Device.Common.V1;
using Biampworkplace.Device.Core.V1;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// Handles Unregister requests (sent to both device ID and serial number subjects).
    /// Performs cleanup, deletes local registration files, and sends reply.
    /// <para>
    /// <b>Reply Logic:</b> This handler always sends a reply, so that the onboarding service does not leave requests unanswered.
    /// </para>
    /// </summary>
    public class UnregisterHandler : IUnregisterHandler
    {
        private readonly ILogger<UnregisterHandler> _logger;
        private readonly RegistrationOptions _registrationOptions;
        private readonly IServiceProvider _sp;
        private readonly INatsClientManager _natsClient;
        private readonly string _agentId;

        public UnregisterHandler(ILogger<UnregisterHandler> logger, RegistrationOptions registrationOptions, IServiceProvider sp, INatsClientManager natsClient, string agentId)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _registrationOptions = registrationOptions ?? throw new ArgumentNullException(nameof(registrationOptions));
            _sp = sp ?? throw new ArgumentNullException(nameof(sp));
            _natsClient = natsClient ?? throw new ArgumentNullException(nameof(natsClient));

            if (string.IsNullOrWhiteSpace(agentId))
                throw new ArgumentException("Agent ID cannot be null or empty", nameof(agentId));
            _agentId = agentId;
        }

        public async Task UnregisterAsync(
            DeviceContext deviceContext,
            byte[] data,
            string replyTo,
            string subject,
            CancellationToken ct)
        {
            try
            {
                // Non-peripherals use DeviceId when set and fall back to SerialNumber; peripherals
                // always use SerialNumber. For example, a compute device with DeviceId "D1" and
                // serial "S1" resolves its directory from "D1", and a peripheral with the same
                // values resolves it from "S1".
                var fileIdentifier = !deviceContext.IsPeripheral
                    ? deviceContext.DeviceId ?? deviceContext.SerialNumber
                    : deviceContext.SerialNumber;

                _logger.LogInformation(
                    "Received UnregisterRequest: IsPeripheral={IsPeripheral}, SerialNumber={Serial}, DeviceId={DeviceId}, FileIdentifier={FileId}, Subject={Subject}",
                    deviceContext.IsPeripheral,
                    deviceContext.SerialNumber,
                    deviceContext.DeviceId ?? "null",
                    fileIdentifier,
                    subject);
                
                // ParseFrom throws on malformed bytes, which skips both the deletion and the reply
                // and goes straight to the outer catch.
                var request = UnregisterRequest.Parser.ParseFrom(data); // We don't use any of its fields
                // Runs before the reply; DeleteDeviceFiles catches its own errors, so the reply is
                // still sent when deletion fails.
                DeleteDeviceFiles(fileIdentifier, deviceContext.IsPeripheral);

                var response = new UnregisterResponse
                {
                    Header = new ResponseHeader() // This handler always succeeds, so no error.
                };

                // The serialized response goes to the request's replyTo subject; a failure while
                // sending is caught below like any other error.
                await _natsClient.SendCommandReplyAsync(replyTo, _logger, ct, response.ToByteArray(), "Unregister")
                    .ConfigureAwait(false);

            }

            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers of UnregisterAsync never see
                // a failure from this handler.
                _logger.LogError(ex, "Error handling unregister message");
            }
        }

        /// <summary>
        /// The parameter holds the identifier chosen in UnregisterAsync, which is the serial number
        /// for peripherals and for compute devices without a DeviceId.
        /// </summary>
        private void DeleteDeviceFiles(string deviceId, bool isPeripheral)
        {
            try
            {
                var deviceDataDir = _registrationOptions.GetDeviceDataDirectory(deviceId, isPeripheral);

                _logger.LogInformation(
                    "Deleting registration files: DeviceId={DeviceId}, IsPeripheral={IsPeripheral}, Directory={Dir}",
                    deviceId, isPeripheral, deviceDataDir);

                // For peripherals the whole directory and all of its contents are removed; a
                // missing directory is only logged as a warning.
                if (isPeripheral)
                {
                    if (Directory.Exists(deviceDataDir))
                    {
                        Directory.Delete(deviceDataDir, recursive: true);
                        _logger.LogInformation("Deleted peripheral directory: {Dir}", deviceDataDir);
                    }
                    else
                    {
                        _logger.LogWarning("Peripheral directory not found: {Dir}", deviceDataDir);
                    }
                }
                else
                {
                    // Builds the full paths of RequiredFiles plus the ephemeral ID file; other
                    // files in the directory, and the directory itself, are left in place.
                    var filesToDelete = _registrationOptions.RequiredFiles.Concat(new[] { RegistrationFileNames.EphemeralId })
                        .Select(fileName => Path.Combine(deviceDataDir, fileName)).ToArray();

                    _logger.LogInformation("Deleting {Count} registration files for compute device", filesToDelete.Length);

                    foreach (var filePath in filesToDelete)
                    {
                        // Missing files are logged at debug level and skipped, so a repeated
                        // unregister finds nothing to delete and still completes.
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            _logger.LogInformation("Deleted file: {File}", filePath);
                        }
                        else
                        {
                            _logger.LogDebug("File not found: {File}", filePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The first IO error ends the loop, so files after the failing one are left in
                // place; the error is logged and not rethrown.
                _logger.LogError(ex, "DeleteDeviceFiles failed for DeviceId={DeviceId}, IsPeripheral={IsPeripheral}", deviceId, isPeripheral);
            }
        }
    }
}
