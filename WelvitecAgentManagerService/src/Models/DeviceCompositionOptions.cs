using System;
using System.Collections.Generic;

namespace Welvitec.AgentManager.Service.Models
{
    /// <summary>
    /// Configuration options for device composition, containing both family-level
    /// and model-specific agent configurations.
    /// </summary>
    public sealed class DeviceCompositionOptions
    {
        /// <summary>
        /// Family-level configurations that apply to all models within a device family.
        /// </summary>
        public Dictionary<string, FamilyConfig> Families { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Model-specific configurations that can override family settings for individual devices.
        /// </summary>
        public Dictionary<string, ModelConfig> Models { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fallback family used when device type cannot be determined or is not configured.
        /// </summary>
        public string DefaultFallbackFamily { get; set; } = "UNKNOWN";
    }
}
