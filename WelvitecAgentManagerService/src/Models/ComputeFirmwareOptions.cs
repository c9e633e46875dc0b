/*
 * Holds firmware download settings: a timeout in minutes and a maximum size in bytes, both
 * defaulting from OptionsHelper, plus an optional staging path.
 */
using Welvitec.AgentManager.Service.Helpers;

namespace Welvitec.AgentManager.Service.Models;

public class ComputeFirmwareOptions
{
    public int DownloadTimeoutMinutes { get; set; } = OptionsHelper.DefaultFirmwareDownloadTimeoutMinutes;
    /// <summary>
    /// 524288000 = 500 × 1024 × 1024 bytes.
    /// </summary>
    public long MaxDownloadSizeBytes { get; set; } = OptionsHelper.DefaultFirmwareMaxDownloadBytes; // 500MB
    /// <summary>
    /// No default is assigned, so this stays null unless configuration sets it.
    /// </summary>
    public string? StagingDropPath { get; set; }
}
