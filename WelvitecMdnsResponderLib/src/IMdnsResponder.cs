using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.MdnsResponder.Lib
{
    /// <summary>
    /// Contract for an mDNS responder implementation.
    /// Implementations should handle query detection and rapid re-announce when a
    /// query for the configured service type is received.
    /// </summary>
    public interface IMdnsResponder
    {
        /// <summary>
        /// Start the mDNS responder/advertiser.
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        Task StartAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Stop the responder and release resources.
        /// </summary>
        Task StopAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Indicates whether the responder currently appears to be running.
        /// Optional: implementations may return a best-effort / heuristic value.
        /// </summary>
        bool IsRunning { get; }
    }
}
