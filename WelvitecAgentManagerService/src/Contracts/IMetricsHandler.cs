namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Publishes metrics for one device.
/// </summary>
public interface IMetricsHandler
{
    /// <summary>
    /// Builds and publishes a metrics message to
    /// {WelvitecKeys}.{agentType}.{deviceId}.Metrics.Report.
    /// Uses the instance-scoped deviceId bound at construction.
    /// </summary>
    public Task PublishMetricsAsync(CancellationToken ct);
}
