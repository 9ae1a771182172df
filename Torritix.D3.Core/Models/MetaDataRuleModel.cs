/*
 * A single rule made of a name, an operator, a data type and a value, linked to its message by
 * MetaDataRuleModelRefId.
 */
using System;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class MetaDataRuleModel : Entity
    {
        public int MetaDataRuleModelRefId { get; set; }
        public MetaDataRuleModel() { }

        /// <summary>
        /// Operator and data type arrive as enum member names or numbers and go through
        /// case-sensitive Enum.Parse, so an unknown name or null throws rather than falling back to
        /// a default.
        /// </summary>
        public MetaDataRuleModel(string name, string oprator, string datatype, string value)
        {
            Name = name;
            Operator = (OperatorEnum)Enum.Parse(typeof(OperatorEnum), oprator);
            MetadataType = (DataType)Enum.Parse(typeof(DataType), datatype);
            Value = value;
        }

        public string Name { get; set; }

        public OperatorEnum Operator { get; set; }

        public DataType MetadataType { get; set; }

        public string Value { get; set; }
    }
}
