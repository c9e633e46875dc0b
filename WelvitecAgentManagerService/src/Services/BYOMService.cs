/*
 * Each BYOM request runs as a separate PowerShell process, and its outcome becomes a bool or a
 * nullable bool. All four public methods go through RunScriptAsync, which returns the script's
 * trimmed standard output or null. Enable and disable count any non-null result as success, while
 * the two query methods parse the text. No state is shared between calls apart from the options
 * read in the constructor.
 */
using System.Diagnostics;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Drives the BIOS BYOM mode through the PowerShell scripts in BYOMOptions' script folder
/// (EnableBYOM.ps1, DisableBYOM.ps1, GetBYOMState.ps1, IsBiosPasswordProtected.ps1). A script
/// succeeds with exit code 0; the query scripts print True or False. The BIOS supervisor password
/// reaches the scripts in the environment variable BIOS_SUPERVISOR_PASSWORD.
/// </summary>
public sealed class BYOMService : IBYOMService
{
    private readonly ILogger<BYOMService> _logger;
    private readonly BYOMOptions _options;

    public BYOMService(ILogger<BYOMService> logger, IOptions<BYOMOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Any non-null result counts as success, so an exit code of 0 succeeds even when the script
    /// prints nothing.
    /// </summary>
    public async Task<bool> EnableBYOMAsync(CancellationToken ct = default)
        => await RunScriptAsync("EnableBYOM.ps1", ct).ConfigureAwait(false) != null;

    public async Task<bool> DisableBYOMAsync(CancellationToken ct = default)
        => await RunScriptAsync("DisableBYOM.ps1", ct).ConfigureAwait(false) != null;

    /// <summary>
    /// This call has no caller token, so only TimeoutSeconds bounds it. A failed run or any output
    /// other than a parsable True reads as false.
    /// </summary>
    public async Task<bool> IsBiosPasswordProtectedAsync()
        => bool.TryParse(await RunScriptAsync("IsBiosPasswordProtected.ps1", CancellationToken.None).ConfigureAwait(false), out var isProtected)
           && isProtected;

    /// <summary>
    /// Output that is not True or False, such as a failed run, gives null instead of false, so
    /// callers can tell an unknown state from a disabled one.
    /// </summary>
    public async Task<bool?> GetBYOMStateAsync(CancellationToken ct = default)
        => bool.TryParse(await RunScriptAsync("GetBYOMState.ps1", ct).ConfigureAwait(false), out var enabled) ? enabled : null;

    /// <summary>
    /// Returns the script's trimmed output, or null when it cannot start, fails or runs past
    /// TimeoutSeconds (the script is then killed).
    /// </summary>
    private async Task<string?> RunScriptAsync(string scriptName, CancellationToken ct)
    {
        var scriptPath = Path.Combine(_options.GetResolvedScriptDirectory(), scriptName);
        // The linked source fires on the caller's token or after TimeoutSeconds. For example, with
        // TimeoutSeconds 30 it cancels 30 s after this line even if ct never fires.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds));

        var psi = PowerShellHelper.CreateScriptStartInfo(scriptPath, Array.Empty<string>());
        psi.RedirectStandardOutput = true;
        psi.Environment["BIOS_SUPERVISOR_PASSWORD"] = _options.BiosSupervisorPassword;

        Process? process = null;
        try
        {
            process = Process.Start(psi)!;
            // Both pipes are read concurrently before the wait, so a script that fills either pipe
            // cannot stall while WaitForExitAsync waits.
            var stdout = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                _logger.LogError("[BYOM] {Script} failed with exit code {ExitCode}: {Error}",
                    scriptName, process.ExitCode, await stderr.ConfigureAwait(false));
                return null;
            }

            var output = (await stdout.ConfigureAwait(false)).Trim();
            _logger.LogInformation("[BYOM] {Script} succeeded: {Output}", scriptName, output);
            return output;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogError("[BYOM] {Script} timed out after {Timeout}s", scriptName, _options.TimeoutSeconds);
            process?.Kill(entireProcessTree: true);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "[BYOM] Could not run {Script}", scriptPath);
            return null;
        }
        finally
        {
            process?.Dispose();
        }
    }
}
