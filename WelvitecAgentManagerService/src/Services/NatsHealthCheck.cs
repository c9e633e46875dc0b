/*
 * Grades the NATS connections obtained from the connection manager. It reads the connected flag of
 * the info client and of the relay client, then returns Healthy when both are connected, Degraded
 * when exactly one is, and Unhealthy when neither is.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Welvitec.AgentManager.Service.Messaging;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// NATS connection health check
/// </summary>
public class NatsHealthCheck : IHealthCheck
{
    private readonly NatsConnectionManager _connectionManager;
    private readonly ILogger<NatsHealthCheck> _logger;

    public NatsHealthCheck(
        NatsConnectionManager connectionManager,
        ILogger<NatsHealthCheck> logger)
    {
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var infoClient = _connectionManager.GetNatsInfoClient();
            var relayClient = _connectionManager.GetNatsRelayClient();

            // Both flags are read once, up front, so the three branches below judge the same
            // snapshot.
            var infoConnected = infoClient.IsConnected;
            var relayConnected = relayClient.IsConnected;

            if (infoConnected && relayConnected)
            {
                return Task.FromResult(HealthCheckResult.Healthy("NATS connections are healthy"));
            }

            // This is reached only when at least one flag is false, so it means exactly one
            // connection is up. The message names it, e.g. Info=True, Relay=False.
            if (infoConnected || relayConnected)
            {
                return Task.FromResult(HealthCheckResult.Degraded(
                    $"NATS connections partially healthy: Info={infoConnected}, Relay={relayConnected}"));
            }

            return Task.FromResult(HealthCheckResult.Unhealthy(
                "NATS connections are not healthy: Both Info and Relay connections are disconnected"));
        }
        catch (Exception ex)
        {
            // Exceptions from getting either client or reading its state become an Unhealthy
            // result instead of propagating.
            _logger.LogError(ex, "Error checking NATS health");
            return Task.FromResult(HealthCheckResult.Unhealthy("Error checking NATS health", ex));
        }
    }
}
