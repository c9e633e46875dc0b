/*
 * Reports whether a HostingManager can be resolved from the service provider. It checks only that
 * resolution succeeds, not what the manager is doing, and it completes synchronously through
 * Task.FromResult.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// HostingManager health check
/// </summary>
public class HostingManagerHealthCheck : IHealthCheck
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<HostingManagerHealthCheck> _logger;

    public HostingManagerHealthCheck(
        IServiceProvider serviceProvider,
        ILogger<HostingManagerHealthCheck> logger)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // GetService returns null instead of throwing when the type is not registered, so the
            // null check handles a missing registration. The catch below handles exceptions thrown
            // while building the instance or its dependencies.
            var hostingManager = _serviceProvider.GetService<HostingManager>();
            
            if (hostingManager != null)
            {
                return Task.FromResult(HealthCheckResult.Healthy("HostingManager is registered and available"));
            }

            return Task.FromResult(HealthCheckResult.Unhealthy("HostingManager is not registered"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking HostingManager health");
            return Task.FromResult(HealthCheckResult.Unhealthy("Error checking HostingManager health", ex));
        }
    }
}
