using System.Text.Json.Serialization;

namespace Welvitec.AgentManager.Service.Engine.Configuration;

/// <summary>
/// Name is both the lookup path in settings JSON and the setting identifier, so renaming it changes
/// both the match and the stored SourcePath.
/// </summary>
public class ComponentDefinition
{
    /// <summary>
    /// Dot-notation path in settings.json (e.g., "DSP_MAIN.0.settings.settings.DEVICERESTART")
    /// Also used as the setting path in BWP payloads (e.g., "control.power.devicerestart")
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>
    /// BWP payload type: PayloadTypeBool, PayloadTypeUInt32, PayloadTypeInt32, PayloadTypeString
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; set; }

    /// <summary>
    /// Human-readable name for UI description (e.g., "Device Restart", "Fan Speed")
    /// </summary>
    [JsonPropertyName("friendlyName")]
    public required string FriendlyName { get; set; }

    /// <summary>
    /// Default value to use if not found in settings.json or subscribe response.
    /// Type should match the Type field (bool, uint, int, string).
    /// </summary>
    [JsonPropertyName("defaultValue")]
    public object? DefaultValue { get; set; }

    /// <summary>
    /// Data source for the setting (e.g., "Primary").
    /// </summary>
    [JsonPropertyName("settingsSource")]
    public string SettingsSource { get; set; } = SettingSources.Primary;

    /// <summary>
    /// Optional settings to mirror writes to.
    /// When a write is received for this setting, the handler will also write to these paths.
    /// Example: ["control.power.devicerestart", "deviceReset", "deviceRestart"]
    ///          When client writes to "DEVICERESTART", also write to ["deviceReset", "deviceRestart"]
    /// </summary>
    [JsonPropertyName("mirrorWritePaths")]
    public IReadOnlyList<string>? MirrorWritePaths { get; set; }

    /// <summary>
    /// Path segments from Name (splits by dot)
    /// </summary>
    [JsonIgnore]
    public string[] PathSegments => Name.Split('.');

    /// <summary>
    /// Optional metadata for pick list settings.
    /// </summary>
    public StringMetadata? StringMeta { get; set; }

    /// <summary>
    /// Optional metadata for numeric range settings.
    /// </summary>
    public UInt32Metadata? UInt32Meta { get; set; }

}

/// <summary>
/// Optional metadata describing a pick list setting.
/// </summary>
public sealed class StringMetadata
{
    /// <summary>
    /// These two lists form a parallel mapping, and the entry at the same index in
    /// AvailableOptionsGrpc is the numeric code for the label in AvailableOptions. That pairing is
    /// an assumption of the converter service and is not checked here.
    /// </summary>
    public IReadOnlyList<string>? AvailableOptions { get; set; }
    public IReadOnlyList<uint>? AvailableOptionsGrpc { get; set; }
}

/// <summary>
/// Optional metadata describing a numeric range.
/// </summary>
public sealed class UInt32Metadata
{
    /// <summary>
    /// No check here keeps Min at or below Max.
    /// </summary>
    public uint Min { get; set; }
    public uint Max { get; set; }
}
