using System;
using System.Diagnostics;

namespace Torritix.D3.Core.Helpers
{
  public static class EventLogHelper
  {
    /// <summary>
    /// Writes to the "Torritix" log under the "DigitalDelivery" source, creating the source on
    /// first use. Any failure is swallowed, so callers get no signal that nothing was written.
    /// </summary>
    public static void WriteEvent(string s)
    {
      using (EventLog eventLog = new EventLog("Torritix"))
      {
        try
        {
          if (!EventLog.SourceExists("DigitalDelivery"))
            EventLog.CreateEventSource("DigitalDelivery", "Torritix");
          eventLog.Source = "DigitalDelivery";
          eventLog.WriteEntry(s);
        }
        catch (Exception)
        {
        }
      }
    }
  }
}
