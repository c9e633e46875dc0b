using Welvitec.AgentManager.Service.Engine.Configuration;

namespace Welvitec.AgentManager.Service.Engine.Models;

/// <summary>
/// Result of matching a component definition against a settings source.
/// </summary>
public class MatchedSetting
{
    /// <summary>
    /// The component definition that was matched.
    /// </summary>
    public required ComponentDefinition Definition { get; init; }

    /// <summary>
    /// The value extracted from or defaulted for the setting.
    /// </summary>
    public required object Value { get; init; }

    /// <summary>
    /// The JSON path where the value was found (for debugging/logging).
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Whether the value was found from settings or used from default.
    /// </summary>
    public bool IsFromGrpc { get; init; } = true;
}
