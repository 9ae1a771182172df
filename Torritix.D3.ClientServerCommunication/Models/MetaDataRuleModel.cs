/*
 * Holds one rule: a name, an operator, a value kind and the value as text.
 */
namespace Torritix.D3.ClientServerCommunication.Models
{
    using Core;
    using System;

    public class MetaDataRuleModel
    {
        public MetaDataRuleModel()
        {

        }
        public MetaDataRuleModel(string name, string oprator, string datatype, string value)
        {
            this.Name = name;
            // Enum.Parse is case-sensitive, throws on unknown text and also accepts numbers, so
            // "13" gives Equal.
            this.Operator = (OperatorEnum)Enum.Parse(typeof(OperatorEnum), oprator);
            this.MetadataType = (DataType)Enum.Parse(typeof(DataType), datatype);
            this.Value = value;
        }
        public string Name { get; set; }
        public OperatorEnum Operator { get; set; }
        public DataType MetadataType { get; set; }
        public string Value { get; set; }
    }
}
