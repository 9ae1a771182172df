using System;
using System.ComponentModel.DataAnnotations;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Stores Plugin Task run information for diagnostic and troubleshooting purposes.
    ///
    /// This is stored in the persistant config store, but exposed to the runtime configuration as well.
    /// </summary>
    public class PluginLog : Entity
    {
        /// <summary>
        /// One row per task run. CompleteDate stays null until the run ends.
        /// </summary>
        public int PluginId { get; set; }

        [MaxLength(100)]
        public string PluginTaskName { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? CompleteDate { get; set; }

        public bool IsSuccess { get; set; }

        /// <summary>
        /// Records that the run was stopped rather than left to finish.
        /// </summary>
        public bool WasKilled { get; set; }
    }
}
