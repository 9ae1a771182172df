using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace Torritix.D3.Core.Logging
{
    public class LogMessage
    {
        public LogMessage()
        {
            // MessageFields starts empty, so callers can add to it directly. ExceptionList is not
            // set up here and stays null until assigned.
            MessageFields = new List<KeyValuePair<string, string>>();
        }
        /// <summary>
        /// Gets or sets the name of the cmp.
        /// cmp-name="System-D3DeviceAgent" or similar
        /// </summary>
        /// <value>
        /// The name of the cmp.
        /// </value>
        public string CmpName { get; set; }
        /// <summary>
        /// Gets or sets the err code.
        /// err-code="2B76"
        /// </summary>
        /// <value>
        /// The err code.
        /// </value>
        public string ErrCode { get; set; }
        /// <summary>
        /// Gets or sets the err identifier.
        /// err-id="5D99-X2NN4"
        /// </summary>
        /// <value>
        /// The err identifier.
        /// </value>
        public string ErrId { get; set; }
        /// <summary>
        /// Gets or sets the message.
        /// Message text to be logged.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }
        /// <summary>
        /// Gets or sets the method base.
        /// This is how the log can locate the class and method to log.
        /// </summary>
        /// <value>
        /// The method base.
        /// </value>
        [XmlIgnore]
        public MethodBase MethodBase { get; set; }
        /// <summary>
        /// Used to pass exception details to the logger.
        /// </summary>
        public List<string> ExceptionList { get; set; }
        /// <summary>
        /// Used to pass a key value pair to the logger. The value is passed without modification.
        /// Spaces will be used to separate key-value pairs. 
        /// i.e. "message-key=message-value additional-key=additional-value with-space=with\ space"
        /// 
        /// Logger[.LogMessageExtension] logger.LogMessage {logMessage: { MessageFields: new Dictionary<string,string>{ { "message-key", "message-value" }, { "additional-key", "additional-value" }, { "with-space", "with space" } } } }
        /// </summary>
        public List<KeyValuePair<string, string>> MessageFields { get; set; }
    }
}
