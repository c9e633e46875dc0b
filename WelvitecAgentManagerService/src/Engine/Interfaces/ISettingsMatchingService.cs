using System.Text.Json;

using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Models;

namespace Welvitec.AgentManager.Service.Engine.Interfaces;

/// <summary>
/// Service that matches settings from JSON with component definitions.
/// Handles instance name computation and setting type determination.
/// </summary>
public interface ISettingsMatchingService
{
    /// <summary>
    /// Parses JSON settings and matches them with component definitions.
    /// Returns matched settings grouped by component definition.
    /// </summary>
    /// <param name="settingsJson">JSON settings from gRPC GetAllSettings</param>
    /// <param name="componentDefinitions">Component definitions for the device model</param>
    /// <returns>List of matched settings with their component context</returns>
    public IReadOnlyList<MatchedSetting> MatchSettings(string settingsJson,
                                                       IReadOnlyList<ComponentDefinition> componentDefinitions);

    /// <summary>
    /// Matches settings from an already-parsed JSON root element.
    /// Used when the caller has already parsed the JSON and needs to avoid double-parsing.
    /// </summary>
    public IReadOnlyList<MatchedSetting> MatchSettings(JsonElement settingsRoot,
                                                       IReadOnlyList<ComponentDefinition> componentDefinitions);
}
