using System;

namespace Welvitec.AgentManager.Service.Models
{
    public sealed class BYOMOptions
    {
        /// <summary>
        /// Returns the resolved script directory path.
        /// If ScriptDirectory is empty/null, returns a path relative to the service executable.
        /// </summary>
        public string GetResolvedScriptDirectory()
        {
            // Whitespace-only counts as unset, so the default folder is used.
            if (!string.IsNullOrWhiteSpace(ScriptDirectory))
            {
                return ScriptDirectory;
            }
            
            // Default to "Scripts" folder relative to service executable location
            return System.IO.Path.Combine(AppContext.BaseDirectory, "Scripts");
        }
        
        public string ScriptDirectory { get; set; } = string.Empty;
        public int TimeoutSeconds { get; set; } = 30;
        public string BiosSupervisorPassword { get; set; } = string.Empty;
    }
}
