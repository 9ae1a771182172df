using Serilog.Events;

namespace Torritix.D3.Core.Logging
{
    /// <summary>
    /// Defines the methods that need to be supported by the Win32 Logger that is 
    /// used by the Torritix D3 HSA.
    /// Here is an example of what the log output looks in the log file:
    /// 2018-04-08 21:16:34.184 -07:00 [4968] INFO  The value of byteCount variable is: 0 
    /// </summary>
    public interface IWin32Logging : ILogging
    {
        /// <summary>
        /// Initializes the Serilog logger used by the HSA.
        /// </summary>
        void Init();

        /// <summary>
        /// Represents the full Log File Path that is being used to log to.
        /// </summary>
        string LogFilePath { get; set; }

        /// <summary>
        /// Sets the specified Log Level/Severity of the Log, with the 
        /// specified object which could either be a string or a class that
        /// implements the IObjectState interface.
        /// </summary>
        /// <param name="logLevel">Log Level/Severity</param>
        /// <param name="objectContext">an Object that implements the IObjectState or string</param>
        void Write(LogEventLevel logLevel, object objectContext);
    }
}
