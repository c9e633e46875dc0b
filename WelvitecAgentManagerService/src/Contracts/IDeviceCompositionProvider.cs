using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Maps raw device types to a family and to the agents a device of that type needs.
/// </summary>
public interface IDeviceCompositionProvider
{
    /// <summary>
    /// Translates raw device type to canonical device family.
    /// e.g., "Tesira-410" → "Tesira", "Tesira-EX1-CORE1" → "Tesira"
    /// </summary>
    public string ResolveDeviceFamily(string rawDeviceType);

    /// <summary>
    /// Get the agent descriptors for a specific device type.
    /// </summary>
    public (IReadOnlyList<AgentDescriptor> Agents, bool IncludeRegistration) GetAgentDescriptors(
        string rawDeviceType);
}
