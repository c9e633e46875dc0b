/*
 * Runs one peripheral firmware update for a device serial number: it checks the serial and the
 * download URL, works out a per-device staging folder, downloads the archive there, and then
 * streams the update's progress from the gRPC client until a Completed or Failed stage arrives.
 * Updates for the same serial run one at a time through a static dictionary of semaphores that
 * every instance of the handler shares, and each entry is removed once nobody holds or waits on
 * it. While progress streams, a background watcher cancels a linked token if no event arrives for
 * three minutes. Caller cancellation and inactivity end the method quietly, while gRPC and
 * unexpected errors are logged and rethrown.
 */
using System.Collections.Concurrent;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Orchestrates full peripheral firmware updates:
///   1. Resolves the staging/drop directory unique to the device's serial number.
///   2. Streams the firmware archive from the HTTP URL (from NATS payload file_location) into the device's folder.
///   3. Opens a gRPC session with USB Manager, passing it the downloaded file.
///   4. Logs every progress event streamed back until the Completed / Failed stage.
/// 
/// gRPC errors (device not connected, already updating, etc.) are logged and rethrown.
/// </summary>
public class FirmwareUpdateHandler : IFirmwareUpdateHandler
{
    private readonly ILogger<FirmwareUpdateHandler> _logger;
    private readonly IGrpcClient _grpcClient;
    private readonly IFirmwareDownloadService _downloadService;
    private readonly PeripheralFirmwareOptions _options;
    /// <summary>
    /// Static, so the one-at-a-time rule holds across every handler instance. The ignore-case
    /// comparer makes "abc1" and "ABC1" share a single gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public FirmwareUpdateHandler(
        ILogger<FirmwareUpdateHandler> logger,
        IGrpcClient grpcClient,
        IFirmwareDownloadService downloadService,
        IOptions<PeripheralFirmwareOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
        // Unwraps the options once; a null wrapper or a null Value both throw.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc />
    public async Task UpdateFirmwareAsync(string serialNumber, string archivePath, CancellationToken ct)
    {
        // A bad serial throws, but the two URL checks below only log and return, so a caller sees
        // a missing or invalid file_location as a normal completion.
        if (string.IsNullOrWhiteSpace(serialNumber))
            throw new ArgumentException("Serial number cannot be null or empty.", nameof(serialNumber));

        if (string.IsNullOrWhiteSpace(archivePath))
        {
            _logger.LogCritical(
                "Peripheral firmware update skipped for Serial={serial}: NATS payload did not include a file_location.",
                serialNumber);
            return;
        }

        if (!IsValidUrl(archivePath))
        {
            _logger.LogCritical(
                "Peripheral firmware update skipped for Serial={serial}: file_location '{url}' is not a valid absolute HTTP/HTTPS URI.",
                serialNumber, archivePath);
            return;
        }

        // The staging root is resolved again on each call, so its debug or warning log repeats for
        // every update.
        var stagingRoot = ResolveStagingRoot();
        var deviceStagingDir = OptionsHelper.GetPeripheralFirmwareStagingDirectory(serialNumber, stagingRoot);

        _logger.LogInformation(
            "Peripheral firmware update requested. Serial={serial}, DownloadUrl={url}, DeviceStagingDir={dir}",
            serialNumber, archivePath, deviceStagingDir);

        // This gate is only a first guess. The gate that is actually awaited is fetched again
        // under the lock further down, because another caller's release may have removed this
        // entry in between.
        var gate = _locks.GetOrAdd(serialNumber, _ => new SemaphoreSlim(1, 1));

        // The inactivity limit is fixed here and is not read from the options.
        var inactivityTimeout = TimeSpan.FromMinutes(3);
        // The linked source is cancelled by the caller's token and also by the watcher, while
        // cancelling it never touches the caller's token. The outer finally disposes it.
        var inactivityCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var lastProgressAt = DateTimeOffset.UtcNow;
            var seenTerminal = false;
            var progressCount = 0;

            // Waiting honours only the caller's token, not the inactivity token, so a queued
            // update is never timed out while it waits for another update of the same serial.
            // Queuing takes the serial's current gate (putting this one back if it was dropped)
            // under the lock its release takes, so no caller waits on a gate no longer listed.
            Task entered;
            lock (_locks)
            {
                gate = _locks.GetOrAdd(serialNumber, gate);
                entered = gate.WaitAsync(ct);
            }
            // If the caller cancels during the wait, the exception is thrown here, outside the
            // inner try. The release in its finally therefore never runs for a gate that was never
            // acquired.
            await entered.ConfigureAwait(false);
            try
            {
                _logger.LogInformation(
                    "Starting firmware download. Serial={serial}, Archive={archive}",
                    serialNumber, archivePath);

                // The download uses only the caller's token, so the three-minute inactivity limit
                // does not cover it. Its own limits come from the options, and a null result is
                // how the download service reports failure.
                var localPath = await _downloadService.DownloadAsync(
                    archivePath,
                    deviceStagingDir,
                    serialNumber,
                    timeoutMinutes: _options.DownloadTimeoutMinutes,
                    maxDownloadBytes: _options.MaxDownloadSizeBytes,
                    ct: ct).ConfigureAwait(false);

                if (localPath == null)
                {
                    _logger.LogError(
                        "Peripheral firmware download failed. USB daemon will NOT be notified. Serial={serial}.",
                        serialNumber);
                    // Returning here still runs the inner finally, so the gate is released. The
                    // watcher has not been started yet.
                    return;
                }

                _logger.LogInformation(
                    "Firmware downloaded successfully. Notifying USB daemon via gRPC. Serial={serial}, LocalFile={file}",
                    serialNumber, localPath);

                // Run inactivity watcher in the background so it cannot block the streaming loop below;
                // its clock starts now, not before the wait for the gate and the download.
                lastProgressAt = DateTimeOffset.UtcNow;
                // The watcher is fire-and-forget and checks every 10 seconds. If the last event
                // arrived at t=0, the check at roughly t=190 s sees more than 180 s and cancels,
                // so a timeout fires 180 to about 190 seconds after the last event. Cancelling the
                // token in the finally makes Task.Delay throw, which is caught and ends the loop.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!inactivityCts.IsCancellationRequested)
                        {
                            if (DateTimeOffset.UtcNow - lastProgressAt > inactivityTimeout)
                            {
                                _logger.LogWarning(
                                    "Firmware update inactivity timeout ({timeout}s). Cancelling stream. Serial={serial}",
                                    inactivityTimeout.TotalSeconds, serialNumber);
                                inactivityCts.Cancel();
                                return;
                            }
                            await Task.Delay(TimeSpan.FromSeconds(10), inactivityCts.Token).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException) { }
                });

                // The stream listens to the linked token, so either the caller or the watcher can
                // end it.
                await foreach (var progress in _grpcClient.UpdateFirmwareAsync(
                                   serialNumber, localPath, inactivityCts.Token)
                                               .ConfigureAwait(false))
                {
                    // Each event pushes back the watcher's deadline by resetting the time it
                    // compares against.
                    lastProgressAt = DateTimeOffset.UtcNow;
                    progressCount++;
                    if (progressCount == 1)
                    {
                        _logger.LogInformation(
                            "Firmware update [{serial}] received first progress event.",
                            serialNumber);
                    }

                    var stage = progress.Stage;
                    var percent = progress.ProgressPercent;
                    // Message and Component are optional fields, and an absent one is logged as an
                    // empty string.
                    var message = progress.HasMessage ? progress.Message : string.Empty;
                    var component = progress.HasComponent ? progress.Component : string.Empty;

                    _logger.LogInformation(
                        "FW Update [{serial}] Stage={stage} Percent={percent:F1}% Msg={message} Component={component}",
                        serialNumber, stage, percent, message, component);

                    // A Failed stage is only logged. The method then returns normally rather than
                    // throwing, and the break stops reading the stream.
                    if (stage == UsbManager.FirmwareUpdateProgress.Types.UpdateStage.Failed)
                    {
                        _logger.LogError(
                            "Firmware update FAILED for {serial}. Component={component}, Message={message}",
                            serialNumber, component, message);
                        seenTerminal = true;
                        break;
                    }

                    if (stage == UsbManager.FirmwareUpdateProgress.Types.UpdateStage.Completed)
                    {
                        _logger.LogInformation("Firmware update COMPLETED for {serial}.", serialNumber);
                        seenTerminal = true;
                        break;
                    }
                }

                // This is reached when the stream ended, or was cut short, without a terminal
                // stage.
                if (!seenTerminal)
                {
                    // Because the token is linked, this check is also true when the caller
                    // cancelled, so that case is logged with the inactivity message too.
                    if (inactivityCts.IsCancellationRequested)
                    {
                        _logger.LogWarning(
                            "Firmware update ended due to inactivity timeout. Serial={serial}, ProgressEvents={count}",
                            serialNumber, progressCount);
                        return;
                    }

                    _logger.LogWarning(
                        "Firmware update stream ended without Completed/Failed. Serial={serial}, ProgressEvents={count}",
                        serialNumber, progressCount);
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
            {
                // The filtered catches are tried in order, so each specific status code must stay
                // above the general RpcException catch. Each one logs a warning and rethrows.
                _logger.LogWarning(ex, "Device not found for firmware update. Serial={serial}", serialNumber);
                throw;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.InvalidArgument)
            {
                _logger.LogWarning(ex, "Invalid firmware request (archive path/arguments). Serial={serial}", serialNumber);
                throw;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.ResourceExhausted)
            {
                _logger.LogWarning(ex, "Device queue full for firmware update. Serial={serial}", serialNumber);
                throw;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable)
            {
                _logger.LogWarning(ex, "Firmware update unavailable (device busy/offline). Serial={serial}", serialNumber);
                throw;
            }
            catch (RpcException ex)
            {
                // Any other gRPC status is logged as an error and rethrown.
                _logger.LogError(ex, "Firmware update gRPC error for {serial}.", serialNumber);
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || inactivityCts.IsCancellationRequested)
            {
                // Cancellation is swallowed only when one of the two tokens really was cancelled.
                // An OperationCanceledException with neither token set falls through to the
                // general catch and is rethrown.
                _logger.LogInformation("Firmware update cancelled for {serial}.", serialNumber);
            }
            catch (Exception ex)
            {
                // Any other error is logged and rethrown.
                _logger.LogError(ex, "Unhandled error during firmware update for {serial}.", serialNumber);
                throw;
            }
            finally
            {
                try
                {
                    // Cancelling first stops the watcher before the gate is handed to the next
                    // update for this serial.
                    inactivityCts.Cancel();
                    lock (_locks)
                    {
                        // The release and the removal check run under the same lock that queuing
                        // takes, so a new caller cannot pick up this gate between the release and
                        // the removal.
                        gate.Release();
                        // A count of 1 means no other caller holds or waits on the gate, so the
                        // entry is dropped to keep the dictionary from growing with every serial seen.
                        if (gate.CurrentCount == 1)
                        {
                            _locks.TryRemove(serialNumber, out _);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure during cleanup is only logged, so it never replaces the exception
                    // or result of the update itself.
                    _logger.LogWarning(ex, "Error cleaning up semaphore lock for serial {serial}", serialNumber);
                }
            }
        }
        finally
        {
            // Runs after the inner cleanup, including when the wait for the gate threw.
            inactivityCts?.Dispose();
        }
    }

    /// <summary>
    /// Resolves the effective staging root from <c>appsettings.json</c>.
    /// Falls back to the compiled-in default when the configured path is not
    /// set or fails path validation.
    /// </summary>
    private string ResolveStagingRoot()
    {
        // A configured path is used only if it is non-blank, contains no "..", and has no
        // characters that are invalid in a path.
        if (IsValidLocalPath(_options.StagingDropPath))
        {
            var resolved = OptionsHelper.ResolveDirectory(_options.StagingDropPath);
            _logger.LogDebug(
                "Peripheral firmware staging root resolved from appsettings.json: {path}",
                resolved);
            return resolved;
        }

        // This branch only picks which warning to log; both cases return the built-in default.
        if (!string.IsNullOrWhiteSpace(_options.StagingDropPath))
        {
            _logger.LogWarning(
                "appsettings.json PeripheralFirmwareUpdate.StagingDropPath '{path}' failed path validation. " +
                "Falling back to compiled-in default.", _options.StagingDropPath);
        }
        else
        {
            _logger.LogWarning(
                "appsettings.json PeripheralFirmwareUpdate.StagingDropPath is not configured." +
                "Falling back to compiled-in default: {path}", OptionsHelper.DefaultPeripheralFirmwareStagingPath);
        }

        // The built-in default is returned as it is, without going through ResolveDirectory.
        return OptionsHelper.DefaultPeripheralFirmwareStagingPath;
    }


    private static bool IsValidUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;
    }

    private static bool IsValidLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Any ".." substring is rejected, including a harmless name such as "fw..old", not just
        // parent-directory steps.
        if (path.Contains("..")) return false;
        // The set of invalid characters depends on the platform the service runs on.
        return path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
    }
}
