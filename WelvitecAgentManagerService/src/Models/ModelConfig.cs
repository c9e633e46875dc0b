using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Welvitec.AgentManager.Service.Models;

/// <summary>
/// Per-model configuration with optional overrides for family defaults.
/// Model keys map to concrete model device string (e.g., "WIB3" -> "TWM0001").
/// </summary>
public sealed class ModelConfig
{
    /// <summary>
    /// Parent family name.
    /// </summary>
    public string Family { get; set; } = string.Empty;

    /// <summary>
    /// Optional override of agent descriptors from family.
    /// If null, inherits from family configuration.
    /// </summary>
    public List<AgentDescriptor>? Agents { get; set; }

    /// <summary>
    /// Optional override of IncludeRegistration from family.
    /// If null, inherits from family configuration.
    /// </summary>
    public bool? IncludeRegistration { get; set; }
}
