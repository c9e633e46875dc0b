using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Compute firmware update: downloads the installer from the HTTP URL (NATS payload file_location)
/// into the root of DaltaBex's Updates folder, where DaltaBex picks it up and applies it.
/// </summary>
public class ComputeFirmwareUpdateHandler : IFirmwareUpdateHandler
{
    private readonly ILogger<ComputeFirmwareUpdateHandler> _logger;
    private readonly IFirmwareDownloadService _downloadService;
    private readonly ComputeFirmwareOptions _options;

    public ComputeFirmwareUpdateHandler(
        ILogger<ComputeFirmwareUpdateHandler> logger,
        IFirmwareDownloadService downloadService,
        IOptions<ComputeFirmwareOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc />
    public async Task UpdateFirmwareAsync(string serialNumber, string archivePath, CancellationToken ct)
    {
        var dropPath = _options.StagingDropPath ?? OptionsHelper.DefaultFirmwareStagingPath;
        _logger.LogInformation("Compute firmware update requested. Serial={serial}, DropPath={dir}", serialNumber, dropPath);

        // A null path means the download or its verification failed; nothing was dropped.
        var localPath = await _downloadService.DownloadAsync(
            archivePath, dropPath, serialNumber, _options.DownloadTimeoutMinutes, _options.MaxDownloadSizeBytes, ct).ConfigureAwait(false);
        if (localPath == null)
        {
            _logger.LogError("Compute firmware download failed. Nothing dropped for DaltaBex. Serial={serial}", serialNumber);
            return;
        }

        _logger.LogInformation("Compute firmware dropped for DaltaBex. Serial={serial}, File={file}", serialNumber, localPath);
    }
}
