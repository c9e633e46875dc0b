using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Welvitec.AgentManager.Service.Models;

    /// <summary>
    /// Paths here are relative to ProgramData.
    /// </summary>
    public class EngLogsOptions
    {

        /// <summary>
        /// The name of the zip file to be created (without extension).
        /// Default is "DalviVelLogs".
        /// </summary>
        public string ZipBaseName { get; set; } = "DalviVelLogs";

        /// <summary>
        /// Path to the PowerShell script to be executed.
        /// Default value is "Welvitec\\Workplace\\Scripts\\BundleLogs.ps1".
        /// Full path will be relative to ProgramData.
        /// </summary>
        public string ScriptPath { get; set; } = "Welvitec\\Workplace\\Scripts\\BundleLogs.ps1";

        /// <summary>
        /// List of file paths to be included in the output.
        /// </summary>
        public List<string> FilePaths { get; set; } = new List<string>();
      
    }
