/*
 * Typed name/value pair stored as strings, where DataType decides which CLR type the value may be
 * read as. A row hangs off its parent by one of three ref ids: NeonRefId for Message properties,
 * MetadataRefId for Metadata, PluginTaskConfigurationId for task configuration.
 */
using System;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class NeonField : Entity
    {
        public int PluginTaskConfigurationId { get; set; }
        public int NeonRefId { get; set; }
        public int MetadataRefId { get; set; }

        public NeonField() { }

        /// <summary>
        /// dataType must name a DataType member; Enum.Parse throws on anything else, null included.
        /// </summary>
        public NeonField(string name, string value, string dataType)
        {
            this.Name = name;
            this.Value = value;
            this.DataType = (DataType)Enum.Parse(typeof(DataType), dataType);
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public DataType DataType { get; set; }

        /// <summary>
        /// Maps DataType to a CLR type; Number and Int map to double (MessageSyncPlugin reads its Int fields as
        /// double), Date to DateTime. Any other value gives null.
        /// </summary>
        public Type ValueType()
        {
            switch (this.DataType)
            {
                case DataType.Boolean: return typeof(Boolean);
                case DataType.Number: return typeof(double);
                case DataType.Int: return typeof(double);
                case DataType.DateTime: return typeof(DateTime);
                case DataType.Date: return typeof(DateTime);
                case DataType.String: return typeof(String);
                default: return null;
            }
        }

        /// <summary>
        /// Returns default(T) for a blank value or when T differs from the mapped type. For
        /// example, Value "42" with DataType Int gives 42.0 from GetValue&lt;double&gt;() but 0
        /// from GetValue&lt;int&gt;(). Otherwise Convert.ChangeType parses using the current
        /// culture and throws FormatException on unparseable text.
        /// </summary>
        public T GetValue<T>()
        {
            if (string.IsNullOrWhiteSpace(Value))
            {
                return default(T);
            }

            if (ValueType() == null || typeof(T) != ValueType())
            {
                return default(T);
            }

            return (T)Convert.ChangeType(Value, typeof(T));
        }

        /// <summary>
        /// Compares name, value and data type only, ignoring ids and ref ids; this overload does
        /// not override object.Equals.
        /// </summary>
        public bool Equals(NeonField neonField)
        {
            return this.Name == neonField.Name && this.Value == neonField.Value && this.DataType == neonField.DataType;
        }
        public override string ToString()
        {
            return $"({DataType}) {Name}={Value} ({ValueType()})";
        }
    }
}
