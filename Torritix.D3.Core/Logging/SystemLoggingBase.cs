/*
 * Gives ILogging implementations a single entry point: each level method, Verbose through Fatal,
 * maps to a Serilog LogEventLevel and passes the same object to the abstract Write. A subclass
 * therefore only implements Write to receive every level.
 */
using Serilog.Events;

namespace Torritix.D3.Core.Logging
{
    public abstract class SystemLoggingBase : ILogging
    {
        /// <summary>
        /// Starts as an empty string rather than null, so Name reads as "" until something sets it;
        /// subclasses may override the property.
        /// </summary>
        private string _name = "";

        public SystemLoggingBase()
        {
        }

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public void Verbose(object objectContext)                                         => Write(LogEventLevel.Verbose, objectContext);

        public void Debug(object objectContext)                                           => Write(LogEventLevel.Debug, objectContext);

        public void Info(object objectContext)                                            => Write(LogEventLevel.Information, objectContext);

        public void Warn(object objectContext)                                            => Write(LogEventLevel.Warning, objectContext);

        public void Error(object objectContext)                                           => Write(LogEventLevel.Error, objectContext);

        public void Fatal(object objectContext)                                           => Write(LogEventLevel.Fatal, objectContext);

        public abstract void Write(LogEventLevel logLevel, object objectContext);
    }
}
