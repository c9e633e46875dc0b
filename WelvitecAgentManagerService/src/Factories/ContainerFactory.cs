/*
 * Creates an AgentContainer for a device after deciding, from files on disk, whether the device is
 * registered. A device counts as registered when both the BwpIds and Credentials files exist in
 * its data directory. Then the device ID and the NATS user JWT are read from those files and put
 * into a registered DeviceContext. Otherwise an unregistered context holding only serial, type,
 * models and the peripheral flag is built. The registration check swallows errors and reports the
 * device as unregistered, while failures reading the files are logged and rethrown. Nothing is
 * awaited, and a completed Task is returned.
 */
using Welvitec.AgentManager.Service.Containers;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Factories
{
    /// <summary>
    /// Factory for creating agent containers
    /// </summary>
    public class ContainerFactory : IContainerFactory
    {
        /// <summary>
        /// The same logger is passed to every AgentContainer created here, so factory and container
        /// messages share the AgentContainer log category.
        /// </summary>
        private readonly ILogger<AgentContainer> _logger;
        /// <summary>
        /// Read from IOptions once at construction; it supplies the per-device data directory that
        /// both the registration check and the file reads use.
        /// </summary>
        private readonly RegistrationOptions _registrationOptions;

        public ContainerFactory(
            IOptions<RegistrationOptions> registrationOptions,
            ILogger<AgentContainer> logger)
        {
            _registrationOptions = registrationOptions?.Value ?? throw new ArgumentNullException(nameof(registrationOptions));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Serial number and device type must be non-blank, while grpcDeviceModel and deviceModel
        /// are passed on unchecked; isPeripheral goes to the directory lookup, so the same serial
        /// can map to different directories.
        /// </summary>
        public Task<IAgentContainer> CreateAgentContainerAsync(
            string serialNumber,
            string deviceType,
            string grpcDeviceModel,
            string deviceModel,
            bool isPeripheral,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                throw new ArgumentException("Serial number cannot be null or whitespace", nameof(serialNumber));

            if (string.IsNullOrWhiteSpace(deviceType))
                throw new ArgumentException("Device type cannot be null or whitespace", nameof(deviceType));

            DeviceContext deviceContext;

            // Determine if device is registered
            if (IsDeviceRegistered(serialNumber, isPeripheral))
            {
                // Throws if either file is unreadable or malformed; because the method is not
                // async, the exception reaches the caller directly instead of inside a faulted
                // Task.
                var (deviceId, jwt) = ReadRegistrationFiles(serialNumber, isPeripheral);

                _logger.LogInformation(
                    "Creating container for REGISTERED device: Serial={serial}, DeviceId={deviceId}, Type={type}, IsPeripheral={isPeripheral}",
                    serialNumber, deviceId, deviceType, isPeripheral);

                deviceContext = DeviceContext.ForRegisteredDevice(serialNumber, deviceId, deviceType, grpcDeviceModel, deviceModel, isPeripheral, jwt);
            }
            else
            {
                _logger.LogInformation(
                    "Creating container for UNREGISTERED device: Serial={serial}, Type={type}, IsPeripheral={isPeripheral}",
                    serialNumber, deviceType, isPeripheral);

                deviceContext = DeviceContext.ForUnregisteredDevice(serialNumber, deviceType, grpcDeviceModel, deviceModel, isPeripheral);
            }

            var container = new AgentContainer(deviceContext, _logger);
            return Task.FromResult<IAgentContainer>(container);
        }

        /// <summary>
        /// Returns false rather than throwing when the directory lookup or a file check fails, so
        /// an error here yields an unregistered container; one missing file out of the two also
        /// counts as unregistered.
        /// </summary>
        private bool IsDeviceRegistered(string serialNumber, bool isPeripheral)
        {
            try
            {
                var deviceDataDir = _registrationOptions.GetDeviceDataDirectory(serialNumber, isPeripheral);
                var bwpidsPath = Path.Combine(deviceDataDir, RegistrationFileNames.BwpIds);
                var credsPath = Path.Combine(deviceDataDir, RegistrationFileNames.Credentials);

                // Both files must exist for complete registration
                return File.Exists(bwpidsPath) && File.Exists(credsPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking registration status for {serial}", serialNumber);
                return false;
            }
        }

        /// <summary>
        /// Reads the device ID and then the JWT, each in its own try/catch that logs which file
        /// failed and rethrows the original exception, so the caller sees the exact cause.
        /// </summary>
        private (string deviceId, string jwt) ReadRegistrationFiles(string serialNumber, bool isPeripheral)
        {
            var deviceDataDir = _registrationOptions.GetDeviceDataDirectory(serialNumber, isPeripheral);
            var bwpidsPath = Path.Combine(deviceDataDir, RegistrationFileNames.BwpIds);
            var credsPath = Path.Combine(deviceDataDir, RegistrationFileNames.Credentials);

            // Read device ID directly from bwpids.txt (single source of truth for registered ID)
            string? deviceId;
            try
            {
                // ReadLinesWithRetry may return null; null and an empty result are both treated as
                // unreadable.
                var idLines = RegistrationFileHelper.ReadLinesWithRetry(bwpidsPath, _logger, nameof(ContainerFactory));
                if (idLines == null || !idLines.Any())
                {
                    throw new InvalidOperationException($"bwpids.txt is empty or could not be read for {serialNumber}");
                }

                // Takes the first non-blank line and trims it, so leading blank lines and stray
                // spaces are tolerated. For example, the lines "", "  ABC123 " give "ABC123". The
                // null check below only fires when every line is blank.
                deviceId = idLines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
                if (deviceId == null)
                {
                    throw new InvalidOperationException($"bwpids.txt is empty for {serialNumber}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read device ID from bwpids.txt for {serial}", serialNumber);
                throw;
            }

            // Read JWT from full credentials.creds file
            string? jwt;
            try
            {
                var credLines = RegistrationFileHelper.ReadLinesWithRetry(credsPath, _logger, nameof(ContainerFactory));
                if (credLines == null || !credLines.Any())
                {
                    throw new InvalidOperationException($"credentials.creds is empty or could not be read for {serialNumber}");
                }

                // Lines are rejoined with the platform newline so the marker search runs over the
                // whole file as one string, whichever lines the markers fall on.
                var fileContent = string.Join(Environment.NewLine, credLines);

                // Extract JWT from between BEGIN and END markers
                var beginMarker = "-----BEGIN NATS USER JWT-----";
                var endMarker = "------END NATS USER JWT------";

                var beginIndex = fileContent.IndexOf(beginMarker, StringComparison.Ordinal);
                var endIndex = fileContent.IndexOf(endMarker, StringComparison.Ordinal);

                // Both markers must be found with the end marker after the begin marker; a missing
                // or reversed pair is rejected as a bad format.
                if (beginIndex < 0 || endIndex < 0 || endIndex <= beginIndex)
                {
                    throw new InvalidOperationException($"Invalid credentials.creds format for {serialNumber}");
                }

                // Takes only the text between the markers and trims the surrounding newlines. For
                // example, with the begin marker at index 0, length L, and the end marker at index
                // E, the substring starts at L and has length E - L.
                jwt = fileContent.Substring(beginIndex + beginMarker.Length, endIndex - beginIndex - beginMarker.Length).Trim();

                if (string.IsNullOrWhiteSpace(jwt))
                {
                    throw new InvalidOperationException($"JWT is empty in credentials.creds for {serialNumber}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read JWT from credentials.creds for {serial}", serialNumber);
                throw;
            }

            _logger.LogDebug(
                "Successfully read registration files: Serial={serial}, DeviceId={deviceId}",
                serialNumber, deviceId);

            return (deviceId, jwt);
        }
    }
}
