using System.Collections.Generic;

namespace Welvitec.AgentManager.Service.Models;

/// <summary>
/// Represents configuration for a device family group.
/// Family key maps to gRPC device_info.model_name exactly (e.g., "UCC-C", "UCC-W").
/// </summary>
public sealed class FamilyConfig
{
    /// <summary>
    /// Whether registration is included for devices of this family.
    /// </summary>
    public bool? IncludeRegistration { get; set; }

    /// <summary>
    /// Never null by default, unlike ModelConfig.Agents where null means inherit.
    /// </summary>
    public List<AgentDescriptor> Agents { get; set; } = new();
}
