namespace Welvitec.AgentManager.Service.Models;

/// <summary>
/// UVC set_settings outcome when at least one supplied setting change did not succeed on-device.
/// </summary>
public sealed class UvcSetSettingsResult
{
    /// <summary>
    /// Error is expected to explain a false Success.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
}
