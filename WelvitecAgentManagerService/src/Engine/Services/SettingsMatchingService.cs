using System.Text.Json;
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Engine.Models;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace Welvitec.AgentManager.Service.Engine.Services;

/// <summary>
/// Matches device settings from various sources against component definitions.
/// </summary>
public sealed class SettingsMatchingService(ILogger<SettingsMatchingService> logger, ISettingConverterService converterService) : ISettingsMatchingService
{
    private readonly ILogger<SettingsMatchingService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly ISettingConverterService _converterService = converterService ?? throw new ArgumentNullException(nameof(converterService));

    /// <summary>
    /// Matches device settings from JSON against component definitions.
    /// </summary>
    public IReadOnlyList<MatchedSetting> MatchSettings(string settingsJson, IReadOnlyList<ComponentDefinition> componentDefinitions)
    {
        if (string.IsNullOrWhiteSpace(settingsJson))
        {
            _logger.LogWarning("Empty settings JSON provided");
            return [];
        }

        if (componentDefinitions == null || componentDefinitions.Count == 0)
        {
            _logger.LogWarning("No component definitions provided for matching");
            return [];
        }

        try
        {
            // The text goes through ConvertPythonBooleansToJson before parsing, so bare True and
            // False tokens become JSON literals. Any malformed JSON that remains is logged and
            // yields an empty list rather than throwing.
            using var doc = JsonDocument.Parse(ConvertPythonBooleansToJson(settingsJson));
            return MatchSettings(doc.RootElement, componentDefinitions);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to parse settings JSON");
            return [];
        }
    }

    /// <summary>
    /// Matches device settings from JsonElement against component definitions.
    /// </summary>
    public IReadOnlyList<MatchedSetting> MatchSettings(JsonElement settingsRoot, IReadOnlyList<ComponentDefinition> componentDefinitions)
    {
        // Definitions that fail to navigate or convert are dropped, so the result can be shorter
        // than componentDefinitions and keeps its order.
        var matched = new List<MatchedSetting>();

        foreach (var definition in componentDefinitions)
        {
            var match = TryMatchSetting(settingsRoot, definition);
            if (match != null)
            {
                matched.Add(match);
            }
        }

        _logger.LogInformation("Matched {MatchedCount} of {TotalCount} component definitions from settings",
            matched.Count, componentDefinitions.Count);
        return matched;
    }

    /// <summary>
    /// Attempts to match a single component definition against the settings JSON.
    /// </summary>
    private MatchedSetting TryMatchSetting(JsonElement settingsRoot, ComponentDefinition definition)
    {
        // Every dot-separated segment of Name is looked up as an object property name, so a
        // numeric segment like "0" matches a key "0", never an array index.
        var current = settingsRoot;
        var pathSegments = definition.PathSegments;
        _logger.LogDebug("settings root for '{SettingName}': {SettingsRoot}, currentElemet: {currentElement}, pathSegments:{pathSegments}", definition.Name, settingsRoot.ToString(), current, pathSegments);
        // Navigate down the path
        for (var i = 0; i < pathSegments.Length; i++)
        {
            var segment = pathSegments[i];

            // A path that reaches a scalar or array before its last segment is treated as no
            // match, not as an error.
            if (current.ValueKind != JsonValueKind.Object)
            {
                _logger.LogDebug("Path navigation failed for '{SettingName}' at segment '{Segment}': not an object",
                    definition.Name, segment);
                return null;
            }


            if (!current.TryGetProperty(segment, out var next))
            {
                _logger.LogDebug("Path navigation failed for '{SettingName}': segment '{Segment}' not found",
                    definition.Name, segment);
                return null;
            }

            current = next;
        }

        // Extract the value based on the definition type
        var value = ExtractValue(current, definition);
        // Null means the type conversion failed or produced no value. The definition is then
        // skipped, and its DefaultValue is not used here.
        if (value == null)
        {
            _logger.LogDebug("Could not extract value for '{SettingName}' (type: {Type})",
                definition.Name, definition.Type);
            return null;
        }

        _logger.LogDebug("Matched setting '{SettingName}' from path '{Path}' with value: {Value}",
            definition.Name, definition.Name, value);

        // SourcePath is the dot path from Name, and IsFromGrpc is set true for every value read
        // from the settings document.
        return new MatchedSetting
        {
            Definition = definition,
            Value = value,
            SourcePath = definition.Name,
            IsFromGrpc = true
        };
    }

    /// <summary>
    /// Falls back to default value if available.
    /// </summary>
    private MatchedSetting TryUseDefaultValue(ComponentDefinition definition)
    {
        // A definition with no DefaultValue yields null, so the caller must handle a missing
        // match.
        if (definition.DefaultValue == null)
        {
            _logger.LogDebug("No default value available for '{SettingName}', skipping", definition.Name);
            return null;
        }

        _logger.LogDebug("Using default value for '{SettingName}': {DefaultValue}",
            definition.Name, definition.DefaultValue);

        return new MatchedSetting
        {
            Definition = definition,
            Value = definition.DefaultValue,
            SourcePath = definition.Name,
            IsFromGrpc = false
        };
    }

    /// <summary>
    /// Extracts and converts a value from JsonElement based on the expected type.
    /// </summary>
    private object ExtractValue(JsonElement element, ComponentDefinition definition)
    {
        try
        {
            // Conversion failures such as GetBoolean on a string, a negative number for UInt32, or
            // unparsable numeric text throw and are caught below, returning null. An unrecognised
            // Type falls back to the raw JSON text.
            return definition.Type switch
            {
                "PayloadTypeBool" => element.ValueKind == JsonValueKind.True
                    ? true
                    : element.ValueKind == JsonValueKind.False
                        ? false
                        : element.GetBoolean(),

                "PayloadTypeUInt32" => element.ValueKind switch
                {
                    JsonValueKind.Number => element.GetUInt32(),
                    JsonValueKind.String => uint.Parse(element.GetString()!),
                    _ => null
                },

                "PayloadTypeInt32" => element.ValueKind switch
                {
                    JsonValueKind.Number => element.GetInt32(),
                    JsonValueKind.String => int.Parse(element.GetString()!),
                    _ => null
                },

                "PayloadTypeString" => element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Number => _converterService.MapUIntToString(
                        definition.Name,
                        element.GetUInt32(),
                        definition.StringMeta?.AvailableOptions,
                        definition.StringMeta?.AvailableOptionsGrpc)
                        ?? definition.DefaultValue?.ToString()
                        ?? definition.StringMeta?.AvailableOptions?.FirstOrDefault(),
                    _ => element.ToString()
                },

                _ => element.ToString()
            };
        }
        catch (Exception ex)
        {
            // Logged at warning level because a single bad value should not stop matching the
            // remaining definitions.
            _logger.LogWarning(ex, "Failed to extract value for '{SettingName}' as type '{Type}'",
                definition.Name, definition.Type);
            return null;
        }
    }

    /// <summary>
    /// Converts Python booleans (True/False) to JSON format (true/false) for parsing.
    /// The Engine uses Python formatting so booleans need conversion before JSON parsing.
    /// </summary>
    private string ConvertPythonBooleansToJson(string json)
    {
        // Handle escaped JSON in settingsJson string
        if (json.StartsWith("\"") || json.StartsWith("{\\\""))
        {
            // A JSON string holding JSON, quoted or with its outer quotes stripped, is decoded to
            // the inner object; escapes inside an ordinary document's string values are left to
            // the parser.
            json = JsonSerializer.Deserialize<string>(json.StartsWith("\"") ? json : $"\"{json}\"")!;
        }

        // String values are matched whole and kept, so only bare True and False tokens change.
        return Regex.Replace(json, @"""(?:[^""\\]|\\.)*""|\b(True|False)\b",
            m => m.Groups[1].Success ? m.Value.ToLowerInvariant() : m.Value);
    }
}
