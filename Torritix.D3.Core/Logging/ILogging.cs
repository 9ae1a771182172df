namespace Torritix.D3.Core.Logging
{
    /// <summary>
    /// Defines all the methods that a logger in the Torritix HSA must have.
    /// </summary>
    public interface ILogging
    {
        /// <summary>
        /// Logs the current Object's state in the Verbose logging level.
        /// </summary>
        /// <param name="objectContext">Object that implements the IObjectState interface or a string</param>
        void Verbose(object objectContext);

        /// <summary>
        /// Logs the current Object's state in the Debug logging level.
        /// </summary>
        /// <param name="objectContext">Object that implements the IObjectState interface or a string</param>
        void Debug(object objectContext);

        /// <summary>
        /// Logs the current Object's state in the Info logging level.
        /// </summary>
        /// <param name="objectContext">Object that implements the IObjectState interface or a string</param>
        void Info(object objectContext);

        /// <summary>
        /// Logs the current Object's state in the Warn logging level.
        /// </summary>
        /// <param name="objectContext">Object that implements the IObjectState interface or a string</param>
        void Warn(object objectContext);

        /// <summary>
        /// Logs the current Object's state in the Error logging level.
        /// </summary>
        /// <param name="objectContext">Object that implements the IObjectState interface or a string</param>
        void Error(object objectContext);

        /// <summary>
        /// Logs the current Object's state in the Fatal logging level.
        /// </summary>
        /// <param name="objectContext">Object that implements the IObjectState interface or a string</param>
        void Fatal(object objectContext);
    }
}
