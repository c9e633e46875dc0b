using System.ComponentModel.DataAnnotations;

namespace Welvitec.AgentManager.Service.Models
{
    public class NatsOptions
    {
    /// <summary>
    /// Host and port without a scheme; the default points at the local info server on 4222.
    /// </summary>
    [Required]
    public string NatsInfoServerUrl { get; set; } = "127.0.0.1:4222";
    /// <summary>
    /// Defaults to the local relay on 4224, the same endpoint NatsUrl defaults to.
    /// </summary>
    [Required]
    public string NatsRelayServerUrl { get; set; } = "127.0.0.1:4224";
    // Generic NATS server URI alias (may point to info or relay depending on environment)
    public string NatsUrl { get; set; } = "127.0.0.1:4224";

        [Required]
        public int ConnectionRetryCount { get; set; } = 5;




    /// <summary>
    /// Publish intervals below are in seconds.
    /// </summary>
    public int MetricsPublishIntervalSec { get; set; } = 15;

    /// <summary>
    /// Interval in seconds for publishing device info to NATS server.
    /// Devices publish their device information to help the server track device state and capabilities.
    /// Default: 25 seconds.
    /// </summary>
    public int DeviceInfoPublishIntervalSec { get; set; } = 25;
    /// <summary> Hierarchy publish interval for location/user notifications (default 30s)</summary>
    public int DeviceHierarchyPublishIntervalSec { get; set; } = 30;
    }
}
