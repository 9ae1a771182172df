/*
 * Converts objects to and from XML text with XmlSerializer. Serialization writes into a string
 * with no XML declaration and no namespace attributes. Deserialization encodes the text as UTF-8
 * bytes and reads a T back, and null or empty text gives default(T).
 */
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.D3.Core.Helpers
{
    // ReSharper disable once InconsistentNaming
    public class ObjectSerializationProvider : IObjectSerializationProvider
    {
        public ObjectSerializationProvider()
        {

        }
        public string Serialize<T>(T dataToSerialize)
        {
            try
            {
                // OmitXmlDeclaration drops the leading <?xml ...?> line from the result.
                XmlWriterSettings options = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                using (StringWriter textWriter = new StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, options))
                    {
                        // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                        // adding xmlns:xsi and xmlns:xsd attributes to the root element.
                        XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                        namespaces.Add(string.Empty, string.Empty);
                        serializer.Serialize(xmlWriter, dataToSerialize, namespaces);
                        return textWriter.ToString();
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        public T Deserialize<T>(string data)
        {
            // Null or empty input returns default(T), for example null for a reference type,
            // without building a serializer. Malformed XML still throws from Deserialize.
            if (!string.IsNullOrEmpty(data))
                return DoDeserialize<T>(data);
            return default(T);
        }

        private T DoDeserialize<T>(string data)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                var xs = new XmlSerializer(typeof(T));
                return (T)xs.Deserialize(ms);
            }
        }
    }
}
