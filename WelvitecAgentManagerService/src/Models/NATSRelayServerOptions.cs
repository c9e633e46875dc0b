/*
 * Holds settings for launching and supervising the NATS relay executable: its path, command-line
 * arguments, data directory, crash restart behaviour and optional stdout and stderr log files.
 */
using System.ComponentModel.DataAnnotations;


namespace Welvitec.AgentManager.Service.Models
{
    public class NATSRelayServerOptions
    {
        // dictates whether to use nssm or not.
        public  bool UseNssm {get; set;} = false;

        [Required]
        public string ExePath {get; set;} = @"Welvitec\Workplace\workplace_nats_relay-windows.exe";

        [Required]
        public string Arguments {get; set;} = @"-config \""C:\ProgramData\Welvitec\Workplace\Config\workplace-config.json";

        [Required]
        public string DataDirectory {get; set;} = @"Welvitec\Workplace\Data";

        [Required]
        public bool RestartOnCrash {get; set;} = true;

        [Required]
        public int RestartDelaySeconds {get; set;} = 5;
        /// <summary>
        /// Both log file paths are nullable, so configuration may leave them unset; their defaults
        /// are relative paths.
        /// </summary>
        public string? StdOutLogFile {get; set;} = @"NATSServerLogs\NatsRelayService.out.log";
        public string? StdErrLogFile {get; set;} = @"NATSServerLogs\NatsRelayService.err.log";
        
    }
}
