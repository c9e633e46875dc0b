using System.Diagnostics;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Runs the NATS relay server executable (info and relay servers) for as long as the host runs,
/// restarting it after a crash when RestartOnCrash is set.
/// </summary>
public class NATSRelayServerManager : IHostedService
{
    private readonly ILogger<NATSRelayServerManager> _logger;
    private readonly NATSRelayServerOptions _options;
    private readonly CancellationTokenSource _stopping = new();
    private Task? _runTask;

    public NATSRelayServerManager(IOptions<NATSRelayServerOptions> options, ILogger<NATSRelayServerManager> logger)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var exePath = OptionsHelper.ResolveAndValidateExecutablePath(_options.ExePath);
        // RunAsync starts the first process before its first await, so the relay is launched when
        // the next hosted service starts.
        _runTask = RunAsync(exePath, _stopping.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        if (_runTask != null)
            await _runTask.ConfigureAwait(false);
    }

    private async Task RunAsync(string exePath, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(exePath, _options.Arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                process.Start();
                _logger.LogInformation("NATS relay server started: {ExePath} {Arguments} (PID={Pid})", exePath, _options.Arguments, process.Id);

                var output = Task.WhenAll(
                    CopyToLogAsync(process.StandardOutput.BaseStream, _options.StdOutLogFile),
                    CopyToLogAsync(process.StandardError.BaseStream, _options.StdErrLogFile));
                try
                {
                    await process.WaitForExitAsync(ct).ConfigureAwait(false);
                    _logger.LogWarning("NATS relay server exited with code {ExitCode}", process.ExitCode);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Stopping NATS relay server (PID={Pid})", process.Id);
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }

                // Not awaited: children left by a crashed relay may keep its output open.
                _ = output.ContinueWith(_ => process.Dispose(), TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "NATS relay server failed: {ExePath}", exePath);
            }

            if (!_options.RestartOnCrash || ct.IsCancellationRequested)
                return;

            _logger.LogInformation("Restarting NATS relay server in {Delay} s", _options.RestartDelaySeconds);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_options.RestartDelaySeconds), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Appends the output to the log file unbuffered, so the file follows it as it comes; without
    /// the file the output is still drained.
    /// </summary>
    private async Task CopyToLogAsync(Stream output, string? path)
    {
        Stream log = Stream.Null;
        try
        {
            log = new FileStream(path!, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, bufferSize: 1);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cannot write the NATS relay server log {Path}", path);
        }

        await using (log)
        {
            await output.CopyToAsync(log).ConfigureAwait(false);
        }
    }
}
