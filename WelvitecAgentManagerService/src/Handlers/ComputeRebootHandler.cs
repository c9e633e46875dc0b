/*
 * Reboots the compute device in three stages: a best-effort reboot of each peripheral that the
 * gRPC client lists, an optional delay, and then the platform's restart command. Peripheral errors
 * are logged and skipped unless cancellation was requested, so only cancellation stops the
 * sequence before the OS command. On Windows a single forced shutdown.exe restart is issued. On
 * other systems two systemd services are stopped and then reboot or shutdown runs. Each command is
 * awaited to completion through RunAsync.
 */
using System.Diagnostics;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using UsbManager;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Reboot handler for the compute device: reboots the attached peripherals through UsbManager,
/// waits DelaySeconds, then runs the OS command of the configured <see cref="ComputeRebootMethod"/>.
/// Commands are started by name, so they resolve through PATH.
/// </summary>
public class ComputeRebootHandler : IRebootHandler
{
    private readonly ILogger<ComputeRebootHandler> _logger;
    private readonly IGrpcClient _grpcClient;
    private readonly RebootOptions _options;

    public ComputeRebootHandler(
        ILogger<ComputeRebootHandler> logger,
        IGrpcClient grpcClient,
        IOptions<RebootOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task RebootAsync(DeviceContext deviceContext, CancellationToken ct)
    {
        if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));

        // A peripheral that does not acknowledge within PeripheralRebootTimeoutSeconds is logged
        // and the computer reboots anyway.
        var timeout = TimeSpan.FromSeconds(_options.PeripheralRebootTimeoutSeconds);
        // Both exception filters let exceptions through once ct is cancelled, so cancellation
        // aborts the whole reboot instead of going on to the OS command.
        try
        {
            // The same timeout applies to the listing call and to each device command separately.
            // With 5 peripherals and a 10-second timeout, this stage can take up to 10 + 5 × 10 =
            // 60 seconds.
            var devices = await _grpcClient.ListDevicesAsync(ct, timeout).ConfigureAwait(false);
            foreach (var device in devices.Devices)
            {
                try
                {
                    await _grpcClient.ExecuteCommandAsync(device.Serial, DeviceCommand.Reboot, ct, timeout).ConfigureAwait(false);
                    _logger.LogInformation("Reboot command sent to peripheral {Serial}", device.Serial);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Peripheral {Serial} did not acknowledge reboot; continuing", device.Serial);
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Could not list peripherals before compute reboot; continuing");
        }

        // A DelaySeconds of zero or less skips the wait.
        if (_options.DelaySeconds > 0)
        {
            _logger.LogInformation("Waiting {Delay} seconds before compute reboot...", _options.DelaySeconds);
            await Task.Delay(TimeSpan.FromSeconds(_options.DelaySeconds), ct).ConfigureAwait(false);
        }

        var restart = _options.ComputeRebootCommand == ComputeRebootMethod.RestartComputer;
        _logger.LogInformation("Rebooting compute device {Serial} with method {Method}",
            deviceContext.SerialNumber, _options.ComputeRebootCommand);
        if (OperatingSystem.IsWindows())
        {
            // /f forces applications to close and /t sets the delay in seconds. RestartComputer
            // uses 1 second and every other method uses 2, which is the only difference between
            // methods on Windows.
            await RunAsync("shutdown.exe", ct, "/r", "/f", "/t", restart ? "1" : "2").ConfigureAwait(false);
            return;
        }

        // The services are stopped one after the other before the restart; a failed stop only logs
        // a warning, so the restart still runs.
        await RunAsync("systemctl", ct, "stop", "bwpcontroller.service").ConfigureAwait(false);
        await RunAsync("systemctl", ct, "stop", "bwpone.service").ConfigureAwait(false);
        if (restart)
            await RunAsync("reboot", ct, "-h", "now").ConfigureAwait(false);
        else
            await RunAsync("shutdown", ct, "-r", "now").ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one command to completion; a nonzero exit is logged, not thrown, so the next step runs.
    /// </summary>
    private async Task RunAsync(string fileName, CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        // With UseShellExecute false, a command that cannot be found throws here, and the
        // exception ends the reboot sequence at this step.
        using var process = Process.Start(psi)!;
        // Cancellation throws here but does not stop a command that is already running.
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        if (process.ExitCode != 0)
            _logger.LogWarning("{Command} {Args} exited with code {ExitCode}", fileName, string.Join(' ', args), process.ExitCode);
    }
}
