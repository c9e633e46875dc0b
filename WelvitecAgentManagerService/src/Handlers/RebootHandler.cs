using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;

#pragma warning disable CS1591

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// LEGACY: Monolithic reboot handler.
    /// 
    /// DEPRECATION NOTICE: This class is retained for backward compatibility only.
    /// New code should register IRebootHandler to the appropriate implementation:
    /// - ComputeRebootHandler for compute devices
    /// - PeripheralRebootHandler for peripheral devices (VIDI_250, VIDI_280, Parle)
    /// 
    /// This handler always throws NotSupportedException.
    /// </summary>
    [Obsolete("Use ComputeRebootHandler or PeripheralRebootHandler instead")]
    public class RebootHandler : IRebootHandler
    {
#pragma warning disable CS0414 // Field is assigned but its value is never used
        /// <summary>
        /// Kept only so the constructor signature stays compatible with existing registrations.
        /// </summary>
        private readonly ILogger<RebootHandler> _logger;
#pragma warning restore CS0414

        public RebootHandler(ILogger<RebootHandler> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Always throws, so any registration still resolving this type fails on the first reboot
        /// request.
        /// </summary>
        public Task RebootAsync(DeviceContext deviceContext, CancellationToken ct)
        {
            throw new NotSupportedException(
                "RebootHandler is obsolete. Use ComputeRebootHandler or PeripheralRebootHandler.");
        }
    }
}
