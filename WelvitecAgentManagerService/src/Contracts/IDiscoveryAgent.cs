using Welvitec.AgentManager.Service.Providers;

namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Agent that answers discovery requests for one device.
/// </summary>
public interface IDiscoveryAgent : IAgent, IAsyncDisposable
{
    /// <summary>
    /// Device-specific identity (module number, environment ID, serial+type).
    /// Groups the discovery information reported to OOBE.
    /// </summary>
    public string EphemeralId { get; }
}
