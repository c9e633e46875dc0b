/*
 * Builds and uploads an engineering-log bundle for one request. It returns true only when the
 * script exits with code 0, the zip exists and the PUT gets a success status. Each call works in
 * its own new GUID-named temp folder, so concurrent calls never share files, and the folder is
 * removed afterwards whatever the outcome. Every failure, including cancellation, is logged and
 * returned as false instead of being thrown.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Bundles the configured log files into &lt;ZipBaseName&gt;.zip with the configured PowerShell
/// script (powershell.exe on Windows, pwsh elsewhere) and PUTs the bundle to the upload URL as a
/// block blob.
/// </summary>
public class ComputeUploadEngLogsHandler : IUploadEngLogsHandler
{
    private readonly ILogger<ComputeUploadEngLogsHandler> _logger;
    private readonly HttpClient _httpClient;
    private readonly EngLogsOptions _options;

    public ComputeUploadEngLogsHandler(
        ILogger<ComputeUploadEngLogsHandler> logger,
        HttpClient httpClient,
        IOptions<EngLogsOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<bool> UploadEngLogsAsync(string uploadUrl, CancellationToken ct)
    {
        var workDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(workDir, _options.ZipBaseName + ".zip");
        try
        {
            Directory.CreateDirectory(workDir);

            // Script arguments: the zip to write, then the files to put in it (relative to ProgramData).
            var psi = PowerShellHelper.CreateScriptStartInfo(_options.ScriptPath,
                _options.FilePaths.Select(OptionsHelper.ResolveDirectory).Prepend(zipPath));

            using (var process = Process.Start(psi)!)
            {
                // Reading stderr to the end before waiting for exit keeps the script from stalling
                // on a full error pipe while this method waits.
                var stderr = await process.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
                // A zero exit code is not enough: the zip must also exist, since a script can end
                // cleanly without writing it.
                if (process.ExitCode != 0 || !File.Exists(zipPath))
                {
                    _logger.LogError("Log bundle script {Script} failed with exit code {ExitCode}: {Error}",
                        _options.ScriptPath, process.ExitCode, stderr);
                    return false;
                }
            }

            // The stream stays open until SendAsync completes, because StreamContent reads from it
            // during the send; zip.Length is then still readable for the log.
            await using var zip = File.OpenRead(zipPath);
            using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = new StreamContent(zip) };
            // The blob-type header is added without header-format validation.
            request.Headers.TryAddWithoutValidation(OptionsHelper.AzureBlobTypeHeaderName, OptionsHelper.AzureBlobTypeHeaderValue);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            _logger.LogInformation("Eng logs upload of {Zip} ({Bytes} bytes) returned {StatusCode}",
                zipPath, zip.Length, (int)response.StatusCode);
            // Any non-success status returns false, and the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Eng logs upload failed");
            return false;
        }
        finally
        {
            // A cleanup failure is only logged, so it never replaces the result already being
            // returned.
            try { Directory.Delete(workDir, recursive: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not delete eng logs work folder {Dir}", workDir); }
        }
    }
}
