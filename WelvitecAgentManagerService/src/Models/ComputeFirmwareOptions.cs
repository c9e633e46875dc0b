namespace Welvitec.AgentManager.Service.Models;

public class ComputeFirmwareOptions
{
    public int DownloadTimeoutMinutes { get; set; } = 5;
    /// <summary>
    /// 524288000 = 500 × 1024 × 1024 bytes.
    /// </summary>
    public long MaxDownloadSizeBytes { get; set; } = 524288000L; // 500MB
    public string? StagingDropPath { get; set; }
}
