using Welvitec.AgentManager.Service.Models;
 
namespace Welvitec.AgentManager.Service.Contracts;
 
/// <summary>
/// Provides discovery identity and the discovery reply payload.
/// </summary>
public interface IDiscoveryHandler
{
    /// <summary>
    /// Gets or creates a stable ephemeral ID for this device.
    /// Ephemeral ID is never tied to a UUID and can be regenerated on reboot.
    /// The ID is stable for the app lifetime/reboot but can be regenerated on reboot.
    /// </summary>
    public string GetOrCreateEphemeralId();
 
    /// <summary>
    /// Builds the JSON payload used in discovery replies.
    /// Contains serial number and ephemeral ID ("module ID").
    /// Also includes configuration data if available.
    /// </summary>
    public Task<string> BuildDiscoveryInfoAsync(CancellationToken ct);

    /// <summary>
    /// Loads unified workplace information from configuration file.
    /// </summary>
    public Task<WorkplaceInformation?> LoadWorkplaceInformationAsync(CancellationToken ct);
}
