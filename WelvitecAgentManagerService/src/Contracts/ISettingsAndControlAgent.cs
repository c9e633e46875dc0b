namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Agent that mirrors the device's settings into the device engine and applies the engine's
/// changes to the device.
/// </summary>
public interface ISettingsAndControlAgent : IAgent, IAsyncDisposable
{
    /// <summary>
    /// Passes a setting that changed on the device to the engine.
    /// </summary>
    public void OnDeviceSettingChanged(string settingName, object? newValue);
}
