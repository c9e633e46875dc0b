using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Downloads firmware packages from a blob storage URL to a temp session directory and then to the destination directory.
/// 
/// Download lifecycle:
///   1. Obtains a temp session directory from OptionsHelper and creates it together with the destination directory.
///   2. Streams the remote file into the temp session directory while enforcing the maximum download size.
///   3. Verifies the downloaded file (non-zero, allowed extension).
///   4. Moves the verified file to the destination directory.
///   5. Deletes the entire temp session directory (cleanup on both success and failure).
///
/// The download timeout is applied per call via a CancellationTokenSource linked to the caller's CancellationToken.
/// </summary>
public sealed class FirmwareDownloadService : IFirmwareDownloadService
{
    private readonly ILogger<FirmwareDownloadService> _logger;
    private readonly HttpClient _httpClient;

    // Report progress every N bytes downloaded (every 5 MB).
    private const long ProgressReportEveryBytes = 5 * 1024 * 1024;

    // Also report progress every N percentage points when total size is known (e.g., every 10%).
    private const int ProgressReportEveryPercent = 10;

    // Buffer size for stream reads and file writes (80 KB).
    private const int DownloadBufferBytes = 80 * 1024;

    // Well-known firmware package extensions
    private static readonly System.Collections.Generic.HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pfa", ".zip", ".pkg", ".tar", ".gz", ".bin", ".exe"
    };

    public FirmwareDownloadService(
        ILogger<FirmwareDownloadService> logger,
        HttpClient httpClient)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Downloads firmware from a URL to the given destination directory.
    ///
    /// Downloads to a temp session directory first, verifies the file, moves it
    /// to the destination directory, then cleans up the temp directory regardless of outcome.
    /// </summary>
    /// <param name="downloadUrl">The URL to download from.</param>
    /// <param name="destinationDirectory">The directory where the file will be saved.</param>
    /// <param name="serialNumber">The serial number reported in log messages.</param>
    /// <param name="timeoutMinutes">Download timeout in minutes.</param>
    /// <param name="maxDownloadBytes">Maximum allowed download size in bytes.</param>
    /// <param name="ct">Cancellation token to allow cooperative cancellation.</param>
    /// <returns>Full path to the downloaded file, or null if download failed.</returns>
    public async Task<string?> DownloadAsync(
        string downloadUrl,
        string destinationDirectory,
        string serialNumber,
        int timeoutMinutes,
        long maxDownloadBytes,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new ArgumentException("Download URL cannot be null or empty.", nameof(downloadUrl));
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new ArgumentException("Destination directory cannot be null or empty.", nameof(destinationDirectory));
        }

        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            throw new ArgumentException("Serial number cannot be null or empty.", nameof(serialNumber));
        }

        if (timeoutMinutes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMinutes), "Timeout must be greater than zero.");
        }

        if (maxDownloadBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDownloadBytes), "Max download size must be greater than zero.");
        }

        var tempSessionDir = OptionsHelper.GetFirmwareUpdateTempSessionPath();

        try
        {
            // Create both the temp session directory and the final destination directory before we start.
            OptionsHelper.EnsureDirectoriesExist(tempSessionDir, destinationDirectory);

            _logger.LogDebug(
                "Firmware download temp session created. Serial={serial}, TempDir={tempDir}",
                serialNumber, tempSessionDir);

            var fileName = ExtractFileName(downloadUrl);
            var tempFilePath = Path.Combine(tempSessionDir, fileName);

            _logger.LogInformation(
                "Firmware download starting. Serial={serial}, Url={url}, TempFile={tempFile}, Destination={dest}",
                serialNumber, RedactUrl(downloadUrl), tempFilePath, destinationDirectory);

            var downloadSucceeded = await DownloadFileAsync(
                downloadUrl,
                tempFilePath,
                serialNumber,
                timeoutMinutes,
                maxDownloadBytes,
                ct).ConfigureAwait(false);

            if (!downloadSucceeded)
            {
                _logger.LogError(
                    "Firmware download failed. Destination directory will not be written. Serial={serial}",
                    serialNumber);
                return null;
            }

            // Verify the downloaded file before moving it to the destination.
            if (!VerifyDownloadedFile(tempFilePath, serialNumber))
            {
                return null;
            }

            // Move verified file to the destination directory.
            var finalPath = Path.Combine(destinationDirectory, fileName);
            MoveToDestination(tempFilePath, finalPath, serialNumber);

            _logger.LogInformation(
                "Firmware download completed successfully. Serial={serial}, Destination={dest}",
                serialNumber, finalPath);

            return finalPath;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Firmware download cancelled. Serial={serial}",
                serialNumber);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Unhandled error during firmware download. Serial={serial}",
                serialNumber);
            return null;
        }
        finally
        {
            // Always delete the session directory, regardless of success, failure, or cancellation.
            CleanupTempDirectory(tempSessionDir);
        }
    }

    /// <summary>
    /// Downloads a file to the specified temp path with logging.
    /// Creates explicit linked CancellationTokenSource with timeout.
    /// Enforces maxBytes as the defense-in-depth size hard cap.
    /// </summary>
    private async Task<bool> DownloadFileAsync(
        string url,
        string tempFilePath,
        string serialNumber,
        int timeoutMinutes,
        long maxBytes,
        CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(timeoutMinutes));

        var safeUrl = RedactUrl(url);

        _logger.LogInformation(
            "Initiating firmware HTTP download. Serial={serial}, Url={url}",
            serialNumber, safeUrl);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            request.Headers.TryAddWithoutValidation(OptionsHelper.AzureBlobTypeHeaderName, OptionsHelper.AzureBlobTypeHeaderValue);

            using var response = await _httpClient
                .SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutCts.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(
                    "Firmware download HTTP error. Serial={serial}, StatusCode={code}, Url={url}",
                    serialNumber, (int)response.StatusCode, safeUrl);
                return false;
            }

            // If the server provides Content-Length, reject immediately if it exceeds the limit.
            // This avoids wasting bandwidth and disk on packages we are going to delete anyway.
            var incomingLength = response.Content.Headers.ContentLength;
            if (incomingLength.HasValue && incomingLength.Value > maxBytes)
            {
                _logger.LogError(
                    "Firmware download rejected: Content-Length {bytes:N0} bytes exceeds MaxDownloadSizeBytes {max:N0} bytes. Serial={serial}, Url={url}",
                    incomingLength.Value, maxBytes, serialNumber, safeUrl);
                return false;
            }

            _logger.LogInformation(
                "Firmware download response received. Serial={serial}, ContentLength={size}",
                serialNumber,
                incomingLength.HasValue ? $"{incomingLength.Value:N0} bytes" : "unknown");

            await StreamToFileWithProgressAsync(
                response, tempFilePath, incomingLength, maxBytes, serialNumber, timeoutCts.Token)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Firmware download HTTP stream finished. Serial={serial}, TempFile={file}",
                serialNumber, tempFilePath);

            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout via CancelAfter
            _logger.LogError(
                "Firmware download timed out after {timeout} minutes. Serial={serial}, Url={url}",
                timeoutMinutes, serialNumber, safeUrl);
            return false;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex,
                "HTTP error during firmware download. Serial={serial}, Url={url}",
                serialNumber, safeUrl);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex,
                "Unexpected error during firmware download. Serial={serial}, Url={url}",
                serialNumber, safeUrl);
            return false;
        }
    }

    /// <summary>
    /// Streams HTTP response content to a file with periodic progress logging.
    /// Uses shared temp path; does not write to destination directly.
    /// Enforces maxBytes hard cap: aborts and throws if the running byte total exceeds maxBytes.
    /// Uses a 80 KB buffer.
    /// </summary>
    private async Task StreamToFileWithProgressAsync(
        HttpResponseMessage response,
        string tempFilePath,
        long? totalBytes,
        long maxBytes,
        string serialNumber,
        CancellationToken ct)
    {
        await using var contentStream = await response.Content
            .ReadAsStreamAsync(ct)
            .ConfigureAwait(false);

        await using var fileStream = new FileStream(
            tempFilePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: DownloadBufferBytes,
            useAsync: true);

        var buffer = new byte[DownloadBufferBytes];
        int bytesRead;
        long totalRead = 0;
        long lastReportedBytes = 0;
        int lastReportedPercent = -1;

        while ((bytesRead = await contentStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            totalRead += bytesRead;

            // Defense-in-depth: abort if the stream exceeds the configured size limit.
            // This guards against malicious or misconfigured servers that omit Content-Length
            // or send more bytes than declared.
            if (totalRead > maxBytes)
            {
                _logger.LogError(
                    "Firmware download aborted: stream exceeded MaxDownloadSizeBytes {max:N0} bytes at {read:N0} bytes. Serial={serial}",
                    maxBytes, totalRead, serialNumber);
                throw new InvalidOperationException(
                    $"Firmware download exceeded maximum allowed size of {maxBytes:N0} bytes.");
            }

            await fileStream.WriteAsync(
                buffer.AsMemory(0, bytesRead),
                ct).ConfigureAwait(false);

            var bytesSinceLastReport = totalRead - lastReportedBytes;
            var percentComplete = totalBytes.HasValue && totalBytes.Value > 0
                ? (int)((totalRead * 100) / totalBytes.Value)
                : -1;

            var shouldReport =
                bytesSinceLastReport >= ProgressReportEveryBytes ||
                (percentComplete >= 0 && percentComplete - lastReportedPercent >= ProgressReportEveryPercent);

            if (shouldReport)
            {
                if (totalBytes.HasValue)
                {
                    _logger.LogInformation(
                        "Firmware download progress. Serial={serial}, Downloaded={downloaded:N0} / {total:N0} bytes ({percent}%)",
                        serialNumber, totalRead, totalBytes.Value, percentComplete);
                }
                else
                {
                    _logger.LogInformation(
                        "Firmware download progress. Serial={serial}, Downloaded={downloaded:N0} bytes (total size unknown)",
                        serialNumber, totalRead);
                }

                lastReportedBytes = totalRead;
                if (percentComplete >= 0)
                {
                    lastReportedPercent = percentComplete;
                }
            }
        }

        await fileStream.FlushAsync(ct).ConfigureAwait(false);

        _logger.LogInformation(
            "Firmware download stream complete. Serial={serial}, TotalBytes={total:N0}",
            serialNumber, totalRead);
    }

    /// <summary>
    /// Verifies that the downloaded file is usable:
    /// - File exists on disk
    /// - File is not empty (0 bytes)
    /// - File has an allowed extension
    /// </summary>
    private bool VerifyDownloadedFile(string filePath, string serialNumber)
    {
        var fileInfo = new FileInfo(filePath);

        if (!fileInfo.Exists)
        {
            _logger.LogError(
                "Firmware verification failed — file not found after download. Serial={serial}, Path={path}",
                serialNumber, filePath);
            return false;
        }

        if (fileInfo.Length == 0)
        {
            _logger.LogError(
                "Firmware verification failed — downloaded file is empty (0 bytes). Serial={serial}, Path={path}",
                serialNumber, filePath);
            return false;
        }

        var ext = fileInfo.Extension;
        if (!AllowedExtensions.Contains(ext))
        {
            _logger.LogError(
                "Firmware verification failed — unexpected file extension '{ext}'. Allowed: {allowed}. Serial={serial}, Path={path}",
                ext,
                string.Join(", ", AllowedExtensions),
                serialNumber,
                filePath);
            return false;
        }

        _logger.LogInformation(
            "Firmware package verified. Serial={serial}, File={file}, Size={size:N0} bytes",
            serialNumber, filePath, fileInfo.Length);

        return true;
    }

    /// <summary>
    /// Moves the verified temp file to the configured destination directory.
    /// Uses File.Move (atomic on the same volume). Falls back to copy+delete if cross-volume.
    /// A failure of both is logged and rethrown, so the download reports no file.
    /// </summary>
    private void MoveToDestination(string sourcePath, string destinationPath, string serialNumber)
    {
        try
        {
            File.Move(sourcePath, destinationPath, overwrite: true);
            _logger.LogInformation(
                "Firmware package moved to destination. Serial={serial}, Destination={dest}",
                serialNumber, destinationPath);
        }
        catch (IOException ioEx)
        {
            // Cross-volume move is not atomic — fall back to copy then delete source.
            _logger.LogWarning(ioEx,
                "File.Move failed (possibly cross-volume). Attempting copy+delete fallback. Serial={serial}",
                serialNumber);

            try
            {
                File.Copy(sourcePath, destinationPath, overwrite: true);
                File.Delete(sourcePath);

                _logger.LogInformation(
                    "Firmware package moved via copy+delete fallback. Serial={serial}, Destination={dest}",
                    serialNumber, destinationPath);
            }
            catch (Exception copyEx)
            {
                _logger.LogError(copyEx,
                    "Failed to move firmware package via copy+delete fallback. Serial={serial}, Source={src}, Destination={dest}",
                    serialNumber, sourcePath, destinationPath);
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Unexpected error moving firmware package to destination. Serial={serial}, Source={src}, Destination={dest}",
                serialNumber, sourcePath, destinationPath);
            throw;
        }
    }

    /// <summary>
    /// Deletes the temp session directory (and all contents) after a download attempt.
    /// Failures are logged as warnings and do not propagate — cleanup is best-effort.
    /// </summary>
    private void CleanupTempDirectory(string tempSessionDir)
    {
        try
        {
            if (Directory.Exists(tempSessionDir))
            {
                Directory.Delete(tempSessionDir, recursive: true);
                _logger.LogDebug(
                    "Firmware temp session directory deleted: {dir}",
                    tempSessionDir);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to delete firmware temp session directory '{dir}'. Manual cleanup may be required.",
                tempSessionDir);
        }
    }

    /// <summary>Extracts a filename from a URL, stripping query string parameters (including SAS tokens).</summary>
    private static string ExtractFileName(string url)
    {
        try
        {
            var uri = new Uri(url);
            var name = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(name) && name.Contains('.'))
            {
                return name;
            }
        }
        catch
        {
            // In case of any issues, provide an obviously generated filename.
        }

        return $"firmware_{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.zip";
    }

    /// <summary>Returns the URL without its query string so that access tokens are not written to logs.</summary>
    private static string RedactUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return uri.GetLeftPart(UriPartial.Path);
        }

        var queryIndex = url.IndexOf('?');
        return queryIndex >= 0 ? url[..queryIndex] : url;
    }
}
