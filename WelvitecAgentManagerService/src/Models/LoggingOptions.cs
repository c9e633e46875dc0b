using System.ComponentModel.DataAnnotations;

namespace Welvitec.AgentManager.Service.Models;
    /// <summary>
    /// Maximum size of the log file in KB (e.g., 10240 for 10MB )
    /// once reached, a new log file will be created.
    /// Also in the latter case, the current log file will be archived.
    /// </summary>
    /// <param name="MaxFileSizeKB">Maximum size of the log file in KB (e.g., 10240 for 10MB).</param>
    /// <param name="MaxArchiveFiles">Maximum number of archived log files to keep.</param>
    /// <param name="ArchiveEvery">Interval for archiving log files (e.g., "Hour", "Day").</param>
    public class LoggingOptions
    {
        /// <summary>
        /// Measured in KB; MaxFileSizeBytes derives the byte limit from this value.
        /// </summary>
        public int MaxFileSizeKB { get; set; } = 10240; // 10MB default
        public int MaxArchiveFiles { get; set; } = 30;  // Keep 30 archived files
        public string ArchiveEvery { get; set; } = "Day";  // Archive daily
        public bool DeleteOnStartup { get; set; } = false;  // Delete all log files on service start
        public bool ArchiveOnStartup { get; set; } = true;  // Archive current log on startup if it has content
        /// <summary>
        /// Multiplying by 1024L widens to long before the product is formed, so large KB values
        /// cannot overflow int; 10240 KB gives 10,485,760 bytes.
        /// </summary>
        public long MaxFileSizeBytes => MaxFileSizeKB * 1024L;
    }
