using Biampworkplace.Device.Common.V1;
using Biampworkplace.Device.Core.V1;
using Welvitec.AgentManager.Service.Contracts;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

#pragma warning disable CS1591

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Metrics handler that builds a device metrics message and publishes it to NATS
/// through the <see cref="INatsClientManager"/> dependency.
/// </summary>
public class MetricsHandler : IMetricsHandler
{
    private readonly ILogger<MetricsHandler> _logger;
    private readonly INatsClientManager _natsClient;

    /// <summary>
    /// The default is overwritten by the constructor, which rejects blank ids.
    /// </summary>
    public string Id { get; set; } = "default_device_id";

    public MetricsHandler(ILogger<MetricsHandler> logger, INatsClientManager natsClient, string deviceId)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _natsClient = natsClient ?? throw new ArgumentNullException(nameof(natsClient));
        
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device ID cannot be null or empty", nameof(deviceId));
            
        Id = deviceId;
    }

    public async Task PublishMetricsAsync(CancellationToken ct)
    {
        // Build publication header
        var header = new PublicationHeader
        {
            Id = Id,
            IdType = "device_id",
            OrgId = "org1"
        };

        var metricHeader = new MetricHeader
        {
            Header = header,
            MetricType = "common"
        };

        var metrics = new Metrics { Header = metricHeader };
        metrics.Common = new CommonMetrics
        {
            TemperatureDegC = 42.5f,
            CpuUtilization = 0.25f
        };

        metrics.MetricList.Add(new MetricDetails { Name = "memory_usage_percent", Value = 54.7f });
        metrics.MetricList.Add(new MetricDetails { Name = "network_throughput_mbps", Value = 12.3f });

        // The device id is placed directly into the subject, so it must not contain NATS subject
        // separators or wildcards.
        var topic = $"bwp.deviceapi.status.device_id.{Id}.common.metrics";
        // Serialized as protobuf bytes; subscribers must decode with the same Metrics message
        // type.
        var bytes = metrics.ToByteArray();

        // Publish through the NATS client manager
        await _natsClient.PublishAsync(topic, bytes, ct);
    }
}
