/*
 * Holds gRPC client settings: the server address, default and probe timeouts, and retry controls,
 * each with a default.
 */
using System.ComponentModel.DataAnnotations;

namespace Welvitec.AgentManager.Service.Models
{
    public class GrpcOptions
    {
        /// <summary>
        /// Required rejects a null or empty value, so a blank configured address fails validation
        /// despite this default.
        /// </summary>
        [Required]
        public string GrpcUrl { get; set; } = "localhost:50051";
        
        public int DefaultTimeoutSeconds { get; set; } = 5;
        
        public int ProbeTimeoutSeconds { get; set; } = 3;
        
        public bool EnableRetries { get; set; } = true;
        
        public int MaxRetryAttempts { get; set; } = 3;
        
        public int BaseRetryDelayMs { get; set; } = 200;
    }
}
