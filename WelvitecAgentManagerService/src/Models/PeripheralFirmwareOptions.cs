using Welvitec.AgentManager.Service.Helpers;

namespace Welvitec.AgentManager.Service.Models;

/// <summary>
/// Configuration for peripheral firmware operations (PTZ cameras and WIB audio modules)
/// </summary>
public class PeripheralFirmwareOptions
{
    /// <summary>
    /// Staging directory where downloaded firmware files are dropped by Welvitec.DevDropService.
    /// </summary>
    public string? StagingDropPath { get; set; }

    /// <summary>
    /// Default timeout in minutes for base64 download operations.
    /// Default: 5 minutes
    /// </summary>
    public int DownloadTimeoutMinutes { get; set; } = OptionsHelper.DefaultFirmwareDownloadTimeoutMinutes;

    /// <summary>
    /// Maximum allowed file size for downloads in bytes.
    /// Default: 500 MB (524,288,000 bytes)
    /// Prevents disk exhaustion attacks and ensures reasonable transfer times.
    /// </summary>
    public long MaxDownloadSizeBytes { get; set; } = OptionsHelper.DefaultFirmwareMaxDownloadBytes;
}
