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

    /// <summary>
    /// The device's organisation, from its registration; set by the handler factory.
    /// </summary>
    public string OrgId { get; set; } = string.Empty;

    /// <summary>
    /// The previous reading of the CPU and network counters; zero (the boot) before the first, so
    /// the first values are averages since boot.
    /// </summary>
    private long _cpuIdle, _cpuTotal, _networkBytes, _networkAtMs;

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
            OrgId = OrgId
        };

        var metricHeader = new MetricHeader
        {
            Header = header,
            MetricType = "common"
        };

        var metrics = new Metrics { Header = metricHeader };
        metrics.Common = new CommonMetrics();

        // Measured from the files Linux exposes; a value whose file is missing (e.g. no thermal
        // zone, or another OS) stays unset.
        if (ReadOrNull("/sys/class/thermal/thermal_zone0/temp") is { } milliDegrees)
            metrics.Common.TemperatureDegC = long.Parse(milliDegrees) / 1000f;

        // CPU: the busy share of the jiffies since the previous reading (user..steal of "cpu").
        if (ReadOrNull("/proc/stat") is { } stat)
        {
            var jiffies = stat.Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
            long idle = jiffies[3] + jiffies[4], total = jiffies.Sum();
            metrics.Common.CpuUtilization = 1f - (float)(idle - _cpuIdle) / Math.Max(1, total - _cpuTotal);
            (_cpuIdle, _cpuTotal) = (idle, total);
        }

        if (ReadOrNull("/proc/meminfo") is { } meminfo)
        {
            var kb = meminfo.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(':'))
                .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]));
            metrics.MetricList.Add(new MetricDetails { Name = "memory_usage_percent", Value = 100f * (kb["MemTotal"] - kb["MemAvailable"]) / kb["MemTotal"] });
        }

        // Network: bytes received and sent by every interface but loopback since the previous reading.
        if (ReadOrNull("/proc/net/dev") is { } netdev)
        {
            var traffic = netdev.Split('\n').Skip(2).Select(l => l.Split(':')).Where(p => p.Length == 2 && p[0].Trim() != "lo")
                .Select(p => p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)).Sum(f => long.Parse(f[0]) + long.Parse(f[8]));
            var now = Environment.TickCount64;
            metrics.MetricList.Add(new MetricDetails { Name = "network_throughput_mbps", Value = (traffic - _networkBytes) * 8f / 1000f / Math.Max(1, now - _networkAtMs) });
            (_networkBytes, _networkAtMs) = (traffic, now);
        }

        // The device id is placed directly into the subject, so it must not contain NATS subject
        // separators or wildcards.
        var topic = $"bwp.deviceapi.status.device_id.{Id}.common.metrics";
        // Serialized as protobuf bytes; subscribers must decode with the same Metrics message
        // type.
        var bytes = metrics.ToByteArray();

        // Publish through the NATS client manager
        await _natsClient.PublishAsync(topic, bytes, ct);
    }

    private static string? ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path) : null;
}
