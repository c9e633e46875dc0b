namespace Welvitec.AgentManager.Service.Engine.Configuration;

/// <summary>
/// Known setting-source keys used by ComponentDefinition.SettingSources
/// and SettingRoute.SettingSource.
/// </summary>
public static class SettingSources
{
    /// <summary>
    /// Settings sourced from the primary gRPC Settings stream (Tesira, UsbManager).
    /// </summary>
    public const string Primary = "Primary";

    /// <summary>
    /// Settings sourced from the UVC gRPC Settings stream.
    /// Used by composite devices like N960 where UVC components read UVC settings.
    /// </summary>
    public const string Uvc = "Uvc";
}
