using System.Text.Json.Serialization;

namespace Welvitec.AgentManager.Service.Engine.Configuration;

/// <summary>
/// Top-level container for BWP device definitions and shared common settings.
/// </summary>
public class BwpDeviceDefinitionsOptions
{
    /// <summary>
    /// Settings shared across all devices.
    /// </summary>
    [JsonPropertyName("commonSettings")]
    public List<ComponentDefinition> CommonSettings { get; set; } = [];

    /// <summary>
    /// Individual device definitions.
    /// </summary>
    [JsonPropertyName("devices")]
    public List<BwpDeviceDefinition> Devices { get; set; } = [];
}

/// <summary>
/// Configuration for a single BWP device type.
/// </summary>
public class BwpDeviceDefinition
{
    /// <summary>
    /// Display name for this device type.
    /// Example: "AEC-50, AEC-150"
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>
    /// ModelIdentifier strings this definition applies to.
    /// Example: ["MY124821", "MY128821"]
    /// </summary>
    [JsonPropertyName("modelIdentifiers")]
    public required List<string> ModelIdentifiers { get; set; }

    /// <summary>
    /// Conformance codes (e.g., "MNUR.1", "MNUR.2").
    /// Used for additional matching beyond model identifier.
    /// </summary>
    [JsonPropertyName("conformances")]
    public required List<string> Conformances { get; set; }

    /// <summary>
    /// Base JSON path to navigate in settings.json.
    /// Example: "IIID01463.secondary.DSP_MAIN.0.settings.settings"
    /// Set to null to use only common settings.
    /// </summary>
    [JsonPropertyName("settingsBasePath")]
    public string? SettingsBasePath { get; set; }

    /// <summary>
    /// Whether to include common settings in addition to device-specific settings.
    /// </summary>
    [JsonPropertyName("includeCommonSettings")]
    public bool IncludeCommonSettings { get; set; } = true;

    /// <summary>
    /// Optional variant (e.g., "PoE", "Non-PoE").
    /// </summary>
    [JsonPropertyName("variant")]
    public string? Variant { get; set; }

    /// <summary>
    /// Optional product revision.
    /// </summary>
    [JsonPropertyName("productRevision")]
    public string? ProductRevision { get; set; }

    /// <summary>
    /// Additional one-off settings to include for this device type.
    /// </summary>
    [JsonPropertyName("additionalSettings")]
    public List<ComponentDefinition> AdditionalSettings { get; set; } = [];

    /// <summary>
    /// Settings to EXCLUDE for this device type.
    /// Useful for removing common settings that don't apply to this model.
    /// </summary>
    [JsonPropertyName("excludedSettings")]
    public List<string> ExcludedSettings { get; set; } = [];
}
