using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welvitec.AgentManager.Service.Helpers;
using Biampworkplace.Device.Common.V1;

namespace Welvitec.AgentManager.Service.Models
{
    /// <summary>
    /// Default values for relay server configuration.
    /// </summary>
    public static class RelayServerDefaults
    {
        public const string ModelName = "UCC-{0}{1}";
        public const string ProductFamily = "RALTATORC";
        public const string SerialNumber = "000000000";
        /// <summary>
        /// Evaluated once at type initialization from the assembly version; internal set lets code
        /// in this assembly replace it.
        /// </summary>
        public static string FirmwareVersion { get; internal set; } = FirmwareVersionHelper.GetAssemblyVersion();

        // Relative to ProgramData root: Welvitec/Workplace/...
        public static string ProgramDataPath { get; private set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// All directories are rooted at the common application data folder and computed once at
        /// type initialization.
        /// </summary>
        public static string ConfigDir { get; private set; } = Path.Combine(ProgramDataPath, "Welvitec", "Workplace", "Config");
        public static string WorkDir { get; private set; } = Path.Combine(ProgramDataPath, "Welvitec", "Workplace", "Data");
        public static string LogDir { get; private set; } = Path.Combine(ProgramDataPath, "Welvitec", "Workplace", "Logs");
        public static string NSSMLogsDir { get; private set; } = Path.Combine(ProgramDataPath, "Welvitec", "Workplace", "NSSMLogs");
        public static string LogFile { get; private set; } = Path.Combine(ProgramDataPath, "Welvitec", "Workplace", "Logs", "WPContextDaemon.txt");
    }

    // The following classes are C# versions of the same data structures defined in workplacecontextdaemon/server/config. 
    // They enable the relay to read the same .json configuration file
     // (located at C:/ProgramData/Welvitec/Relay/workplace-context-daemon-params.json) that is stored in that server folder structure. 
    
    public class RelayServerConfiguration
    {
        /// <summary>
        /// Explicit names pin the JSON keys regardless of serializer naming policy, so the file
        /// stays readable by the other server.
        /// </summary>
        [JsonPropertyName("Version")]
        public string Version { get; set; } = "1";
            
        [JsonPropertyName("Capabilities")]
        public CapabilitiesConfig Capabilities { get; set; } = new CapabilitiesConfig();

        [JsonPropertyName("DeviceInfo")]
        public DeviceInfoConfig DeviceInfo { get; set; } = new DeviceInfoConfig();

        // this is the working directory, this needs to be unique to the agent.
        [JsonPropertyName("WorkDir")]
        public string WorkDir { get; set; } = RelayServerDefaults.WorkDir;

        [JsonPropertyName("LogFile")]
        public string LogFile { get; set; } = RelayServerDefaults.LogFile;

        /// <summary>
        /// No JsonPropertyName here, so the key follows the serializer's naming policy.
        /// </summary>
        public string LogDir { get; set; } = RelayServerDefaults.LogDir;

        public string NSSMLogsDir { get; set; } = RelayServerDefaults.NSSMLogsDir;
    }

    public class CapabilitiesConfig
    {
        /// <summary>
        /// Defaults to true, so a file missing this key still advertises support.
        /// </summary>
        [JsonPropertyName("OffersWelvitecWorkplaceSupport")]
        public bool OffersWelvitecWorkplaceSupport { get; set; } = true;
    }

    public class DeviceInfoConfig
    {
        [JsonPropertyName("FirmwareVersion")]
        public string FirmwareVersion { get; set; } = RelayServerDefaults.FirmwareVersion; // Default value, overridden by appsettings config

        [JsonPropertyName("ModelName")]
        public string ModelName { get; set; } = RelayServerDefaults.ModelName;

        [JsonPropertyName("ProductFamily")]
        public string ProductFamily { get; set; } = RelayServerDefaults.ProductFamily;

        [JsonPropertyName("SerialNumber")]
        public string SerialNumber { get; set; } = RelayServerDefaults.SerialNumber; // Default value, overridden by appsettings config
    }


    public class WorkplaceInformation
    {
       
        /// <summary>
        /// Required members must be set at construction or deserialization fails.
        /// </summary>
        public required string OrgId { get; set; }
        public required string LocationId { get; set; }
        public required string DeviceId {get; set; }

      
    }
}
