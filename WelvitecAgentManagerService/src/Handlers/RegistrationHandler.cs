/*
 * Carries a device through NATS registration and keeps the results on disk, in a per-device
 * directory resolved once from RegistrationOptions. A public key request is answered with an NKey
 * public key, which is loaded from the keypair file or newly generated and written to it. The
 * later JWT response writes three files: the registration ids, a credentials file that combines
 * the JWT with the stored seed, and a NATS server config. LoadWorkplaceInformationAsync and
 * PrepareProvisionedMessageAsync read those files back to build a provisioned message. The keypair
 * file must exist before the JWT response is handled, because the credentials step reads the seed
 * from it.
 */
using System.Text.Json;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Biampworkplace.Device.Common.V1;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RegisterRequest = Biampworkplace.Device.Common.V1.RegisterRequest;

#pragma warning disable CS1591

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// Handler for registration flow (handles both compute and peripheral devices)
    /// </summary>
    public class RegistrationHandler : IRegistrationHandler
    {
        private readonly ILogger<RegistrationHandler> _logger;
        private readonly RegistrationOptions _registrationOptions;
        private readonly IGrpcClient _grpcClient;
        /// <summary>
        /// Device this handler serves; it selects the data directory and tags every log entry.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// Computed once in the constructor; every file this class reads or writes lives under this
        /// directory.
        /// </summary>
        private readonly string _deviceDataDirectory;

        public RegistrationHandler(
            ILogger<RegistrationHandler> logger,
            IOptions<RegistrationOptions> registrationOptions,
            IGrpcClient grpcClient,
            string deviceId)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _registrationOptions = registrationOptions?.Value ?? throw new ArgumentNullException(nameof(registrationOptions));
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            _deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));

            // Get device-specific data directory
            _deviceDataDirectory = _registrationOptions.GetDeviceDataDirectory(_deviceId);
        }

        /// <summary>
        /// Parses the request only to log its database URL, then answers with the device's public
        /// key. A failure, such as a parse error or a key file problem, is turned into a reply
        /// instead of being thrown. That reply has an empty key, the unmarshal-error status and the
        /// exception message.
        /// </summary>
        public async Task<byte[]> HandlePublicKeyRequestAsync(byte[] requestData, CancellationToken ct)
        {
            try
            {
                var request = RegisterRequest.Parser.ParseFrom(requestData);

                _logger.LogInformation("Received registration public key request for {deviceId}. DatabaseUrl: {url}",
                    _deviceId, request.DatabaseUrl);

                // The seed is discarded here; it stays in the keypair file for
                // SaveCredentialsAsync to read later.
                var (publicKey, _) = await GetOrCreateKeyPairAsync(ct);

                var response = new DevicePublicKey
                {
                    Key = publicKey,
                    StatusCode = EnumHelper.NatsStatus.SuccessCode.ToValueString(),
                    ErrorMsg = string.Empty
                };

                _logger.LogInformation("Responding with public key for {deviceId}: {key}", _deviceId, publicKey);

                return response.ToByteArray();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling public key request for {deviceId}", _deviceId);

                var errorResponse = new DevicePublicKey
                {
                    Key = string.Empty,
                    StatusCode = EnumHelper.NatsStatus.UnmarshalError.ToValueString(),
                    ErrorMsg = ex.Message
                };
                return errorResponse.ToByteArray();
            }
        }

        /// <summary>
        /// On success, returns the encoded reply plus the device id and JWT taken from the message.
        /// When the message reports a failure, the id and JWT are empty strings. Unexpected errors,
        /// such as parse or file I/O failures, are logged and rethrown rather than encoded.
        /// </summary>
        public async Task<(byte[] Response, string? DeviceId, string? Jwt)> HandleJwtResponseAsync(
            byte[] jwtData,
            CancellationToken ct)
        {
            try
            {
                var jwtResponse = DeviceJwt.Parser.ParseFrom(jwtData);

                // Any non-empty StatusCode in the incoming message counts as a failure, so a
                // successful message must leave the field empty; the reply then carries the
                // unmarshal-error status.
                if (!string.IsNullOrEmpty(jwtResponse.StatusCode))
                {
                    _logger.LogError("JWT response failed for {deviceId}: {error}",
                        _deviceId, jwtResponse.ErrorMsg);

                    var errorResponse = new DeviceJwt
                    {
                        ErrorMsg = "Failed to decode incoming message.",
                        StatusCode = EnumHelper.NatsStatus.UnmarshalError.ToValueString()
                    };

                    return (errorResponse.ToByteArray(), string.Empty, string.Empty);
                }

                _logger.LogInformation("Received JWT for device {deviceId} in org {orgId}, location {locationId}",
                    jwtResponse.DeviceId, jwtResponse.OrgId, jwtResponse.LocationID);

                // Save device information and credentials
                await SaveRegistrationDataAsync(jwtResponse, ct);
                // Needs the keypair file written by GetOrCreateKeyPairAsync. If any of the three
                // saves throws, the later ones are skipped and the exception reaches the caller.
                await SaveCredentialsAsync(jwtResponse.Jwt, ct);
                await SaveNatsConfigAsync(jwtResponse.NatsUrl, ct);

                _logger.LogInformation("Registration completed successfully for device {deviceId}", _deviceId);

                var successResponse = new DeviceJwt
                {
                    ErrorMsg = string.Empty,
                    StatusCode = EnumHelper.NatsStatus.SuccessCode.ToValueString()
                };

                // The returned id is the one in the JWT message, not _deviceId.
                return (successResponse.ToByteArray(), jwtResponse.DeviceId, jwtResponse.Jwt);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling JWT response for {deviceId}", _deviceId);
                throw;
            }
        }

        private async Task SaveRegistrationDataAsync(DeviceJwt jwt, CancellationToken ct)
        {
            try
            {
                var bwpidsPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.BwpIds);
                // Fixed line order of device id, org id, location id;
                // LoadWorkplaceInformationAsync reads them back by position, so both must stay in
                // sync.
                var data = new[] { jwt.DeviceId, jwt.OrgId, jwt.LocationID };

                // Ensure device-specific directory exists
                Directory.CreateDirectory(_deviceDataDirectory);

                // Overwrites any earlier file, so a repeated registration replaces the stored ids.
                await File.WriteAllLinesAsync(bwpidsPath, data, ct);

                _logger.LogInformation("Saved registration data to {path}", bwpidsPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save registration data for {deviceId}", _deviceId);
                throw;
            }
        }

        private async Task SaveCredentialsAsync(string jwt, CancellationToken ct)
        {
            try
            {
                var credsPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.Credentials);
                var keypairPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.KeyPair);

                // Read the seed from keypair.txt (second line)
                var keypairLines = await File.ReadAllLinesAsync(keypairPath, ct);
                // Line two of the keypair file is the seed, matching the layout
                // GetOrCreateKeyPairAsync reads. A file with fewer than two lines yields an empty
                // seed block rather than an error. A missing file makes the read above throw.
                var seed = keypairLines.Length >= 2 ? keypairLines[1].Trim() : string.Empty;

                // The JWT markers written here must match, character for character, the ones
                // LoadJwtFromCredentialsAsync searches for, or the JWT cannot be read back; the
                // seed follows in its own block.
                var credentialsContent =
                    $"-----BEGIN NATS USER JWT-----\r\n{jwt}\r\n------END NATS USER JWT------\r\n\r\n" +
                    "************************* IMPORTANT *************************\r\n" +
                    "NKEY Seed printed below can be used to sign and prove identity.\r\n" +
                    "NKEYs are sensitive and should be treated as secrets.\r\n\r\n" +
                    $"-----BEGIN USER NKEY SEED-----\r\n{seed}\r\n------END USER NKEY SEED------\r\n\r\n" +
                    "*************************************************************";

                // Ensure device-specific directory exists
                Directory.CreateDirectory(_deviceDataDirectory);

                await File.WriteAllTextAsync(credsPath, credentialsContent, ct);

                _logger.LogInformation("Saved credentials to {path}", credsPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save credentials for {deviceId}", _deviceId);
                throw;
            }
        }

        private async Task SaveNatsConfigAsync(string natsUrl, CancellationToken ct)
        {
            try
            {
                var natsConfPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.NatsConf);
                // Produces two lines, a comment header and "server: " followed by the URL exactly
                // as received, with no validation.
                var config = "# NATS Server Configuration\nserver: " + natsUrl + "\n";

                // Ensure device-specific directory exists
                Directory.CreateDirectory(_deviceDataDirectory);

                await File.WriteAllTextAsync(natsConfPath, config, ct);

                _logger.LogInformation("Saved NATS config to {path}", natsConfPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save NATS config for {deviceId}", _deviceId);
                throw;
            }
        }

        /// <summary>
        /// Reuses the stored pair only when the file has at least two lines and both trimmed values
        /// pass NKeyHelper.ValidateNKey. Otherwise, including when the file is missing or short, a
        /// new pair is generated and overwrites the file. While the file stays valid, repeated
        /// public key requests return the same key.
        /// </summary>
        private async Task<(string PublicKey, string Seed)> GetOrCreateKeyPairAsync(CancellationToken ct)
        {
            var keypairPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.KeyPair);

            try
            {
                // Try to load existing keypair
                if (File.Exists(keypairPath))
                {
                    var lines = await File.ReadAllLinesAsync(keypairPath, ct);
                    if (lines.Length >= 2)
                    {
                        var publicKey = lines[0].Trim();
                        var seed = lines[1].Trim();

                        // Validate it's a proper NKey format
                        if (NKeyHelper.ValidateNKey(publicKey) && NKeyHelper.ValidateNKey(seed))
                        {
                            _logger.LogDebug("Loaded existing keypair for device {deviceId}", _deviceId);
                            return (publicKey, seed);
                        }
                        else
                        {
                            _logger.LogWarning("Invalid keypair format in {path}. Regenerating.", keypairPath);
                        }
                    }
                }

                // Generate new NKey pair
                _logger.LogInformation("Generating new NATS NKey pair for device {deviceId}", _deviceId);
                var (newPublicKey, newSeed) = NKeyHelper.GenerateUserKeyPair();

                // Save it
                Directory.CreateDirectory(_deviceDataDirectory);
                // The readers in this class expect the public key on the first line and the seed
                // on the second, so the stored format has to keep that layout.
                var content = NKeyHelper.FormatForStorage(newPublicKey, newSeed);

                await File.WriteAllTextAsync(keypairPath, content, ct);

                _logger.LogInformation("Generated and persisted NKey pair for device {deviceId}. Public key: {key}",
                    _deviceId, newPublicKey);

                return (newPublicKey, newSeed);
            }
            catch (Exception ex)
            {
                // Rethrown so that HandlePublicKeyRequestAsync can turn the error into an error
                // reply.
                _logger.LogError(ex, "Failed to load/generate keypair for device {deviceId}", _deviceId);
                throw;
            }
        }

        /// <summary>
        /// Returns null rather than throwing in each failure case: no file, fewer than three
        /// non-blank lines, or a read error. Callers can therefore treat null as not registered.
        /// </summary>
        public async Task<WorkplaceInformation?> LoadWorkplaceInformationAsync(CancellationToken ct)
        {
            try
            {
                var bwpidsPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.BwpIds);

                if (!File.Exists(bwpidsPath))
                {
                    _logger.LogDebug("bwpids.txt not found at {path} for device {deviceId}. Device may not be registered yet.",
                        bwpidsPath, _deviceId);
                    return null;
                }

                var lines = await File.ReadAllLinesAsync(bwpidsPath, ct);
                // Blank and whitespace-only lines are dropped before indexing, so lines "d", "",
                // "o", "l" still map to DeviceId d, OrgId o, LocationId l.
                var values = lines.Select(l => l.Trim()).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();

                if (values.Length < 3)
                {
                    _logger.LogWarning("bwpids.txt exists but has fewer than 3 lines for device {deviceId}. Expected: DeviceId, OrgId, LocationId. Found {count} lines.",
                        _deviceId, values.Length);
                    return null;
                }

                var workplaceInfo = new WorkplaceInformation
                {
                    DeviceId = values[0],
                    OrgId = values[1],
                    LocationId = values[2]
                };

                _logger.LogDebug("Loaded workplace information for device {deviceId}: DeviceId={deviceId}, OrgId={orgId}, LocationId={locationId}",
                    _deviceId, workplaceInfo.DeviceId, workplaceInfo.OrgId, workplaceInfo.LocationId);

                return workplaceInfo;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load workplace information from bwpids.txt for device {deviceId}", _deviceId);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the device has no stored workplace information or no org id. Otherwise
        /// it returns the encoded DeviceProvisioned message together with the JWT from the
        /// credentials file. That JWT is itself null when the file is missing or malformed.
        /// </summary>
        public async Task<(byte[] Payload, string? Jwt)?> PrepareProvisionedMessageAsync(CancellationToken ct)
        {
            try
            {
                var workplaceInfo = await LoadWorkplaceInformationAsync(ct);
                if (workplaceInfo == null)
                {
                    _logger.LogWarning("Cannot prepare provisioned message for {deviceId}: workplace information not available (device may not be registered yet)",
                        _deviceId);
                    return null;
                }

                // The header uses the stored device id, with the constructor id as fallback, and
                // the stored org id.
                var deviceId = workplaceInfo?.DeviceId ?? _deviceId;
                var orgId = workplaceInfo?.OrgId;

                if (string.IsNullOrEmpty(orgId))
                {
                    _logger.LogWarning("Cannot prepare provisioned message for {deviceId}: OrgId not available",
                        _deviceId);
                    return null;
                }

                // Create Provisioned message
                var provisioned = new DeviceProvisioned
                {
                    Header = new Biampworkplace.Device.Core.V1.PublicationHeader
                    {
                        IdType = "device_id",
                        Service = "common",
                        Id = deviceId,
                        OrgId = orgId
                    }
                };

                var payload = provisioned.ToByteArray();

                // Load JWT for credentials
                var jwt = await LoadJwtFromCredentialsAsync(ct);

                _logger.LogDebug("Prepared provisioned message for device {deviceId} in org {orgId}",
                    deviceId, orgId);

                return (payload, jwt);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error preparing provisioned message for device {deviceId}", _deviceId);
                throw;
            }
        }

        /// <summary>
        /// Does not propagate errors: a missing file, absent or out-of-order markers, or a read
        /// error all yield null.
        /// </summary>
        private async Task<string?> LoadJwtFromCredentialsAsync(CancellationToken ct)
        {
            try
            {
                var credsPath = Path.Combine(_deviceDataDirectory, RegistrationFileNames.Credentials);

                if (!File.Exists(credsPath))
                {
                    _logger.LogDebug("Credentials file not found at {path} for device {deviceId}", credsPath, _deviceId);
                    return null;
                }

                var content = await File.ReadAllTextAsync(credsPath, ct);

                // Extract JWT from credentials file
                // Format: -----BEGIN NATS USER JWT-----\n{jwt}\n------END NATS USER JWT------
                const string jwtStart = "-----BEGIN NATS USER JWT-----";
                const string jwtEnd = "------END NATS USER JWT------";

                var startIndex = content.IndexOf(jwtStart, StringComparison.Ordinal);
                var endIndex = content.IndexOf(jwtEnd, StringComparison.Ordinal);

                // The end marker must come after the start marker; the text between them, trimmed
                // of the line breaks SaveCredentialsAsync writes, is the JWT.
                if (startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
                {
                    // E.g. with the 29-character start marker at index 0 and the end marker at
                    // index 40, the substring starts at 29 with length 40 - 0 - 29 = 11.
                    var jwtBlock = content.Substring(startIndex + jwtStart.Length, endIndex - startIndex - jwtStart.Length).Trim();
                    _logger.LogDebug("Loaded JWT from credentials file for device {deviceId}", _deviceId);
                    return jwtBlock;
                }

                _logger.LogWarning("Invalid credentials file format at {path} for device {deviceId}", credsPath, _deviceId);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load JWT from credentials file for device {deviceId}", _deviceId);
                return null;
            }
        }
    }
}
