using System;
using System.Collections.Generic;

namespace Welvitec.AgentManager.Service.Models
{
    /// <summary>
    /// Describes an agent and its handler capabilities for a given device family.
    /// </summary>
    public sealed class AgentDescriptor
    {
        /// <summary>
        /// Agent type identifier.
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Handler identifiers the agent supports.
        /// </summary>
        public List<string> Handlers { get; set; } = new();
    }
}
