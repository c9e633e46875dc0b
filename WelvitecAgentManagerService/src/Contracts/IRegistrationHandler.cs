using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Handles the encrypted registration exchange with the out-of-box setup interface.
/// </summary>
public interface IRegistrationHandler
{
    /// <summary>
    /// Processes the public key request step.
    /// Decrypts the request, generates a response using the handler's public key,
    /// and returns the encrypted response bytes.
    /// </summary>
    /// <param name="requestData">Encrypted public key request payload from the OOBE interface.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task<byte[]?> HandlePublicKeyRequestAsync(byte[] requestData, CancellationToken ct);

    /// <summary>
    /// Processes the JWT response step.
    /// Decrypts the response, validates the session key, stores device registration,
    /// and returns a RegistrationJwt message payload with system info.
    /// </summary>
    /// <param name="jwtData">Encrypted JWT response payload from OOBE device.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task<(byte[] Response, string? DeviceId, string? Jwt)> HandleJwtResponseAsync(byte[] jwtData, CancellationToken ct);

    /// <summary>
    /// Prepares and encrypts a RegistrationProvisioned message from the cached
    /// WorkplaceInformation. Used for late-response flow when OOBE already has registration
    /// but pings for provisioning + hierarchy.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public Task<(byte[] Payload, string? Jwt)?> PrepareProvisionedMessageAsync(CancellationToken ct);

    /// <summary>
    /// Loads unified workplace information from configuration file.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public Task<WorkplaceInformation?> LoadWorkplaceInformationAsync(CancellationToken ct);
}
