using System;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Holds the text of an entry that its user writes to the event log through EventLogHelper.
    /// </summary>
    public class EventViewerLog : IDisposable
    {
        public string EventLogData { get; set; }

        public void Dispose()
        {
            EventLogData = null;
        }
    }
}
