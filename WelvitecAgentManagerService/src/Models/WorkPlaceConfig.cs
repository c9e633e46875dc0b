using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welvitec.AgentManager.Service.Helpers;
using Biampworkplace.Device.Common.V1;

namespace Welvitec.AgentManager.Service.Models
{
    /// <summary>
    /// Configuration for the workplace device: format version, capabilities,
    /// device information, and working/log directories.
    /// </summary>
    public class WorkPlaceConfig
    {
        /// <summary>Configuration file format version</summary>
        public string Version { get; set; } = string.Empty;

        // Used to store the workplace feature capabilities (last ditch fall back if cannot poll gRPC device status)
        public Capabilities Capabilities { get; set; } = new Capabilities();
        
        /// <summary>Device serial number, model, firmware, product family</summary>
        public DeviceInfo DeviceInfo { get; set; } = new DeviceInfo();
        
        /// <summary>Working directory for agent data storage</summary>
        public string WorkDir { get; set; } = string.Empty;
        
        /// <summary>Path to agent manager log file</summary>
        public string LogFile { get; set; } = string.Empty;
        /// <summary>Directory for agent log files</summary>
        public string LogDir { get; set; } = string.Empty;
        /// <summary>Directory for NSSM service stdout/stderr logs</summary>
        public string NSSMLogsDir { get; set; } = string.Empty;

    }
}
