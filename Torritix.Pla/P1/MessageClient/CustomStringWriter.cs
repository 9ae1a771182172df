/*
 * A StringWriter that reports a chosen encoding, UTF-8 unless the caller passes another, instead
 * of the UTF-16 that StringWriter reports by default.
 */
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.MessageClient
{
    [ComVisible(true)]
    public sealed class CustomStringWriter : StringWriter
    {
        private readonly Encoding stringWriterEncoding;

        public CustomStringWriter()
            : this(Encoding.UTF8)
        {
        }

        public CustomStringWriter(Encoding encoding)
        {
            this.stringWriterEncoding = encoding;
        }

        /// <summary>
        /// Writers that read TextWriter.Encoding, such as XmlWriter when it writes its declaration,
        /// see this value. The stored text itself is still a .NET string.
        /// </summary>
        public override Encoding Encoding
        {
            get
            {
                return this.stringWriterEncoding;
            }
        }
    }
}
