using System;

namespace Torritix.D3.Scheduler.QuartzNet
{
    /// <summary>
    /// One plug-in task to schedule: its interval in minutes and when it last ran.
    /// </summary>
    public class TaskSchedule
    {
        public double ExecutingInterval { get; set; }
        public string PluginName { get; set; }
        public string PluginTaskName { get; set; }
        public DateTime LastRunTime { get; set; }
    }
}
