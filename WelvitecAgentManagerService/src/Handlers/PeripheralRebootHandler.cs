using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using UsbManager;

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// Reboot handler for peripheral devices (VIDI_250, VIDI_280, Parle).
    /// Uses gRPC to send DEVICE_COMMAND_REBOOT to the UsbManager service.
    /// 
    /// This handler is specifically for peripheral devices and cannot reboot compute devices.
    /// For compute devices, use ComputeRebootHandler instead.
    /// </summary>
    /// <remarks>
    /// If the device is offline, the command will fail with a gRPC UNAVAILABLE error.
    /// 
    /// Reboot timing:
    /// - Optional delay (configurable) before sending command
    /// - gRPC call has its own timeout
    /// </remarks>
    public class PeripheralRebootHandler : IRebootHandler
    {
        private readonly ILogger<PeripheralRebootHandler> _logger;
        private readonly IGrpcClient _grpcClient;
        private readonly RebootOptions _options;

        public PeripheralRebootHandler(
            ILogger<PeripheralRebootHandler> logger,
            IGrpcClient grpcClient,
            IOptions<RebootOptions> options)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Sends reboot command to the peripheral device via UsbManager.
        /// 
        /// Flow:
        /// 1. Wait configured delay (allows NATS response to be sent first)
        /// 2. Send DEVICE_COMMAND_REBOOT via gRPC
        /// 3. Device reboots (UsbManager handles actual reboot)
        /// </summary>
        public async Task RebootAsync(DeviceContext deviceContext, CancellationToken ct)
        {
            if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));

            // Guards against a wiring mistake where this handler is resolved for a compute device;
            // it throws rather than sending a USB command to the wrong kind of device.
            if (!deviceContext.IsPeripheral)
            {
                _logger.LogWarning("PeripheralRebootHandler called for compute device {Serial}. This handler is for peripheral devices only.", deviceContext.SerialNumber);
                throw new InvalidOperationException($"PeripheralRebootHandler cannot reboot compute device {deviceContext.SerialNumber}");
            }

            _logger.LogInformation("Initiating reboot for peripheral device. Serial={Serial}, DeviceType={Type}",
                deviceContext.SerialNumber, deviceContext.DeviceType);

            try
            {
                // Optional delay - gives NATS response time to be sent before device reboots
                if (_options.DelaySeconds > 0)
                {
                    _logger.LogInformation("Waiting {Delay} seconds before reboot...", _options.DelaySeconds);
                    // Cancellation during the delay surfaces as OperationCanceledException and no
                    // reboot command is sent.
                    await Task.Delay(TimeSpan.FromSeconds(_options.DelaySeconds), ct).ConfigureAwait(false);
                }

                // PeripheralRebootTimeoutSeconds of 0 gives a zero timeout; how
                // ExecuteCommandAsync treats that is up to the client.
                var timeout = TimeSpan.FromSeconds(_options.PeripheralRebootTimeoutSeconds);
                _logger.LogDebug("Sending DEVICE_COMMAND_REBOOT to device {Serial} via gRPC (timeout: {Timeout}s)",
                    deviceContext.SerialNumber, timeout.TotalSeconds);

                // Execute reboot command via UsbManager
                await _grpcClient.ExecuteCommandAsync(
                    deviceContext.SerialNumber,
                    DeviceCommand.Reboot,
                    ct,
                    timeout).ConfigureAwait(false);

                _logger.LogInformation("Reboot command executed successfully for peripheral device {Serial}",
                    deviceContext.SerialNumber);
            }
            catch (RpcException rpcEx)
            {
                // Map gRPC status codes to more descriptive log levels
                switch (rpcEx.StatusCode)
                {
                    // Every status code is only logged here; the exception is always rethrown so
                    // the caller decides how to report failure.
                    case StatusCode.NotFound:
                        _logger.LogWarning(rpcEx, "Device not found for reboot. Serial={Serial}", deviceContext.SerialNumber);
                        break;
                    case StatusCode.ResourceExhausted:
                        _logger.LogWarning(rpcEx, "Device queue full, reboot request rejected. Serial={Serial}", deviceContext.SerialNumber);
                        break;
                    case StatusCode.Unavailable:
                        _logger.LogWarning(rpcEx, "Device unavailable for reboot (busy/offline). Serial={Serial}", deviceContext.SerialNumber);
                        break;
                    default:
                        _logger.LogError(rpcEx, "gRPC error during device reboot. Serial={Serial}, StatusCode={Status}",
                            deviceContext.SerialNumber, rpcEx.StatusCode);
                        break;
                }
                // Rethrow with "throw;" keeps the original stack and status code for the caller.
                throw;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Reboot cancelled for peripheral device {Serial}", deviceContext.SerialNumber);
                // Caught before the general handler so cancellation is logged as a warning, not an
                // error, and still propagates.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reboot peripheral device {Serial}", deviceContext.SerialNumber);
                throw;
            }
        }
    }
}
