using System.ComponentModel.DataAnnotations;

namespace Welvitec.AgentManager.Service.Models;

    /// <summary>
    /// Configuration options for Work Place Context Daemon relay server.
    /// Uses defaults that can be overridden via appsettings.json.
    /// </summary>
    public class RelayServerConfigOptions
    {
        [Required]
        public string FirmwareVersion { get; set; } = RelayServerDefaults.FirmwareVersion;

        [Required]
        
        #pragma warning disable CA1054 
        public string ModelName { get; set; } = RelayServerDefaults.ModelName;
        #pragma warning restore CA1054 

        /// <summary>
        /// Eight zeros, while RelayServerDefaults.SerialNumber and DeviceInfoConfig use nine.
        /// </summary>
        [Required]
        public string SerialNumber { get; set; } = "00000000";

        [Required]
        public string RelayServerLogFile { get; set; } = @"Welvitec\Workplace\Logs\WPContextDaemon.txt";

        /// <summary>Configuration file path (relative to ProgramData)</summary>
        public string ConfigDirectory { get; set; } = @"Welvitec\Workplace\Config\workplace-config.json";

        public string DataDirectory { get; set; } = @"Welvitec\Workplace\Data";
        // Path to the DalviVel Service Manager executable for registration.
        // 
        // This executable is responsible for managing the lifecycle of the DalviVel service,
        // including starting, stopping, and checking its status. The registration process relies on this 
        // executable to ensure the service is running and accessible for Welvitec Workplace integration.
        public string DaltaBexExePath {get; set;} = @"C:\Program Files\Welvitec\DalviVel\DaltaBex.exe";
    }
