/*
 * Tests RulesEngine.Match against a fixed list of six metadata fields, each stored as a name, a
 * string value and a type name. The theories pass one rule at a time through the Match helper:
 * first every operator for each data type with its expected verdict, then rules that can never
 * hold. The last test checks that Match needs every rule in the list to hold, and that an empty
 * list passes.
 */
using System.Collections.Generic;
using Torritix.D3.Core;
using Torritix.D3.Core.Models;
using Xunit;

namespace Torritix.D3.Tests
{
    public class RulesEngineTests
    {
        /// <summary>
        /// Each value is held as text. A rule's DataType decides how both the metadata value and
        /// the rule value are read, which is why OsName fails as a Number below.
        /// </summary>
        private static readonly List<NeonField> Metadata = new List<NeonField>
        {
            new NeonField("ServiceTag", "7TQK2M3", "String"),
            new NeonField("OsName", "Microsoft Windows 11 Home", "String"),
            new NeonField("GeoId", "244", "Number"),
            new NeonField("UILauncherCount", "3", "Int"),
            new NeonField("OobeDate", "2024-03-01 10:00:00", "DateTime"),
            new NeonField("IsDeviceRegistered", "True", "Boolean")
        };

        /// <summary>
        /// Wraps the arguments in a one-rule list and asks a new engine for its verdict, so the
        /// cases share no engine instance.
        /// </summary>
        private static bool Match(string name, OperatorEnum op, DataType type, string value) =>
            new RulesEngine.RulesEngine().Match(Metadata, new List<MetaDataRuleModel> { new MetaDataRuleModel { Name = name, Operator = op, MetadataType = type, Value = value } });

        /// <summary>
        /// Worked cases. String Equal ignores case, so "7tqk2m3" matches, and String LessThan
        /// compares text, so "7TQK2M3" sorts below "8". Number reads "244.0" as 244. Date compares
        /// only the day of the stored date-time, so it is Equal to that day but not LessThan it.
        /// For the Boolean True, AndAlso with false gives false, OrElse with false gives true, and
        /// ExclusiveOr with true gives false.
        /// </summary>
        [Theory]
        [InlineData("ServiceTag", OperatorEnum.Equal, DataType.String, "7tqk2m3", true)]
        [InlineData("ServiceTag", OperatorEnum.Equal, DataType.String, "AAAAAAA", false)]
        [InlineData("ServiceTag", OperatorEnum.NotEqual, DataType.String, "AAAAAAA", true)]
        [InlineData("ServiceTag", OperatorEnum.LessThan, DataType.String, "8", true)]
        [InlineData("OsName", OperatorEnum.Contains, DataType.String, "windows 11", true)]
        [InlineData("OsName", OperatorEnum.Contains, DataType.String, "Windows 10", false)]
        [InlineData("OsName", OperatorEnum.ContainsNot, DataType.String, "Windows 10", true)]
        [InlineData("OsName", OperatorEnum.ContainsNot, DataType.String, "Home", false)]
        [InlineData("GeoId", OperatorEnum.Equal, DataType.Number, "244.0", true)]
        [InlineData("GeoId", OperatorEnum.GreaterThan, DataType.Number, "100", true)]
        [InlineData("GeoId", OperatorEnum.GreaterThanOrEqual, DataType.Number, "244", true)]
        [InlineData("GeoId", OperatorEnum.LessThan, DataType.Number, "244", false)]
        [InlineData("GeoId", OperatorEnum.LessThanOrEqual, DataType.Number, "244", true)]
        [InlineData("UILauncherCount", OperatorEnum.GreaterThan, DataType.Int, "2", true)]
        [InlineData("UILauncherCount", OperatorEnum.LessThan, DataType.Int, "2", false)]
        [InlineData("OobeDate", OperatorEnum.GreaterThan, DataType.DateTime, "2024-01-01 00:00:00", true)]
        [InlineData("OobeDate", OperatorEnum.Equal, DataType.Date, "2024-03-01", true)]
        [InlineData("OobeDate", OperatorEnum.LessThan, DataType.Date, "2024-03-01", false)]
        [InlineData("IsDeviceRegistered", OperatorEnum.Equal, DataType.Boolean, "true", true)]
        [InlineData("IsDeviceRegistered", OperatorEnum.AndAlso, DataType.Boolean, "false", false)]
        [InlineData("IsDeviceRegistered", OperatorEnum.OrElse, DataType.Boolean, "false", true)]
        [InlineData("IsDeviceRegistered", OperatorEnum.ExclusiveOr, DataType.Boolean, "true", false)]
        public void Operator_ComparesTheMetadataValueWithTheRuleValue(string name, OperatorEnum op, DataType type, string value, bool expected)
        {
            Assert.Equal(expected, Match(name, op, type, value));
        }

        /// <summary>
        /// In each of these cases Match must return false and not throw.
        /// </summary>
        [Theory]
        [InlineData("Missing", OperatorEnum.Equal, DataType.String, "x")]       // no such metadata
        [InlineData("GeoId", OperatorEnum.Equal, DataType.Number, "abc")]       // rule value is no number
        [InlineData("OsName", OperatorEnum.Equal, DataType.Number, "1")]        // metadata value is no number
        [InlineData("GeoId", OperatorEnum.AndAlso, DataType.Number, "1")]       // operator not defined for numbers
        [InlineData("GeoId", OperatorEnum.NonDefined, DataType.Number, "244")]  // operator the server did not define
        public void Rule_ThatCannotHold_Fails(string name, OperatorEnum op, DataType type, string value)
        {
            Assert.False(Match(name, op, type, value));
        }

        [Fact]
        public void Match_NeedsEveryRule()
        {
            var engine = new RulesEngine.RulesEngine();
            // This constructor takes the operator and the data type as strings holding their enum
            // names, followed by the value.
            var passing = new MetaDataRuleModel("ServiceTag", "Equal", "String", "7TQK2M3");
            var failing = new MetaDataRuleModel("PlatformName", "Equal", "String", "Latitude 7440");

            Assert.True(engine.Match(Metadata, new List<MetaDataRuleModel> { passing }));
            // One failing rule makes the whole list fail, even when another rule passes.
            Assert.False(engine.Match(Metadata, new List<MetaDataRuleModel> { passing, failing }));
            // An empty list matches, because no rule is there to fail.
            Assert.True(engine.Match(Metadata, new List<MetaDataRuleModel>()));
        }
    }
}
