namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Cross-platform firmware download service.
/// Downloads firmware packages from URLs with progress reporting and size verification.
/// </summary>
public interface IFirmwareDownloadService
{
    /// <summary>
    /// Downloads firmware from the specified URL to local storage.
    /// </summary>
    /// <param name="downloadUrl">URL to download firmware from.</param>
    /// <param name="destinationDirectory">Local directory to save downloaded file.</param>
    /// <param name="serialNumber">Device serial number for logging context.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Local file path of downloaded firmware.</returns>
    public Task<string> DownloadAsync(string downloadUrl, string destinationDirectory, string serialNumber, int timeoutMinutes, long maxDownloadBytes, CancellationToken ct);
}
