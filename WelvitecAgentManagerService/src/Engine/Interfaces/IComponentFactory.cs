using Welvitec.AgentManager.Service.Engine.Components;
using Welvitec.AgentManager.Service.Engine.Models;

namespace Welvitec.AgentManager.Service.Engine.Interfaces;

/// <summary>
/// Service for creating setting components (Number/String/Enum/Boolean) dynamically from matched settings.
/// All components are Value components.
/// </summary>
public interface IComponentFactory
{
    /// <summary>
    /// Create a component for a matched setting.
    /// All components are Value components (Number, String, Enum, Boolean).
    /// </summary>
    /// <param name="matchedSetting">Matched setting from SettingsMatchingService</param>
    /// <param name="deviceModel">Device model for variant</param>
    /// <param name="serialNumber">Device serial number for application key</param>
    /// <param name="updateCallback">Callback invoked when user changes setting via NATS</param>
    /// <returns>Setting component implementation</returns>
    ISettingComponent CreateComponent(MatchedSetting matchedSetting,
                                      string         deviceModel,
                                      string         serialNumber,
                                      bool           isPeripheral,
                                      SettingUpdateCallbackAsync updateCallback);

    /// <summary>
    /// Create components for multiple matched settings.
    /// </summary>
    /// <param name="matchedSettings">List of matched settings from SettingsMatchingService</param>
    /// <param name="deviceModel">Device model for variant</param>
    /// <param name="updateCallback">Callback invoked when user changes setting via NATS</param>
    /// <returns>List of setting component implementations</returns>
    IReadOnlyList<ISettingComponent> CreateComponents(IReadOnlyList<MatchedSetting> matchedSettings,
                                                        string                       deviceModel,
                                                        string                       serialNumber,
                                                        bool                         isPeripheral,
                                                        SettingUpdateCallbackAsync updateCallback);
}
