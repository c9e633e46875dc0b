using Welvitec.AgentManager.Service.Providers;

namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Holds the current registration data and reloads it on request.
/// </summary>
public interface IRegistrationDataProvider
{
    /// <summary>
    /// The cached instance, replaced as a whole by ReloadAsync.
    /// </summary>
    public RegistrationData Current { get; }

    /// <summary>
    /// Reloads registration data from WMI, environment variables, and configuration.
    /// Thread-safe: updates the cached instance atomically.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public Task<RegistrationData> ReloadAsync(CancellationToken ct = default);
}
