/*
 * Reports the gRPC server's health by asking the injected client whether the server is available
 * within two seconds, and maps true to Healthy and false to Unhealthy.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Welvitec.AgentManager.Service.Contracts;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// gRPC server health check
/// </summary>
public class GrpcHealthCheck : IHealthCheck
{
    private readonly IGrpcClient _grpcClient;
    private readonly ILogger<GrpcHealthCheck> _logger;

    public GrpcHealthCheck(
        IGrpcClient grpcClient,
        ILogger<GrpcHealthCheck> logger)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The fixed two-second limit is passed with the caller's cancellation token, and the
            // awaited boolean alone decides the result.
            var isAvailable = await _grpcClient.EnsureServerAvailableAsync(
                TimeSpan.FromSeconds(2), 
                cancellationToken).ConfigureAwait(false);

            return isAvailable
                ? HealthCheckResult.Healthy("gRPC server is available")
                : HealthCheckResult.Unhealthy("gRPC server is not available");
        }
        catch (Exception ex)
        {
            // Any exception, including one raised by cancellation, is logged and returned as an
            // Unhealthy result carrying the exception instead of propagating.
            _logger.LogError(ex, "Error checking gRPC health");
            return HealthCheckResult.Unhealthy("Error checking gRPC health", ex);
        }
    }
}
