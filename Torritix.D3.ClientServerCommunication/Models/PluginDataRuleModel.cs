/*
 * Describes a plugin test as text: a name comparison and a version comparison, each an operator
 * and a value, plus a data type.
 */
namespace Torritix.D3.ClientServerCommunication.Models
{
    public class PluginDataRuleModel
    {
        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public PluginDataRuleModel()
        {

        }
        public PluginDataRuleModel( string nameOperator, string nameValue, string versionOperator, string versionValue,string dataType)
        {
            // Both label properties get fixed strings whatever is passed in, and the operators
            // stay unparsed text, unlike in MetaDataRuleModel.
            this.PluginName = "PluginName";
            this.PluginNameOperator = nameOperator;
            this.PlugindataType= dataType;
            this.PluginNameValue = nameValue;
            this.PluginVersion = "PluginVersion";
            this.PluginVersionOperator = versionOperator;
            this.PluginVersionValue = versionValue;
        }
        public string PluginName { get; set; }
        public string PluginNameOperator { get; set; }
        public string PluginNameValue { get; set; }
        public string PluginVersion { get; set; }
        public string PluginVersionOperator { get; set; }
        public string PluginVersionValue { get; set; }
        public string PlugindataType { get; set; }
    }
}
