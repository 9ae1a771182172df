/*
 * Untracked UI counterpart of NeonField holding a name, a string value and a DataType. ValueType
 * maps only Boolean, Number, DateTime and String. Any other DataType gives null, Int and Date
 * included, whereas NeonField maps those two.
 */
using System;

namespace Torritix.D3.Core.Models
{
    public class UIProperty
    {
        public UIProperty()
        {

        }

        /// <summary>
        /// As in NeonField, dataType must name a DataType member or Enum.Parse throws.
        /// </summary>
        public UIProperty(string name, string value, string dataType)
        {
            Name = name;
            Value = value;
            DataType = (DataType)Enum.Parse(typeof(DataType), dataType);
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public DataType DataType { get; set; }
        public Type ValueType
        {
            get
            {
                switch (DataType)
                {
                    case DataType.Boolean: return typeof(Boolean);
                    case DataType.Number: return typeof(double);
                    case DataType.DateTime: return typeof(DateTime);
                    case DataType.String: return typeof(String);
                    default: return null;
                }
            }
        }

        public override string ToString()
        {
            return $"({DataType}) {Name}={Value} ({ValueType})";
        }
    }
}
