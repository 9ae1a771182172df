using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Torritix.D3.Core;
using Torritix.D3.Core.Models;

namespace Torritix.D3.RulesEngine
{
    /// <summary>
    /// Matches metadata against the server's rules. OperatorEnum's values are those of
    /// ExpressionType (Equal=13, LessThan=20, AndAlso=3, ...), so a rule becomes a binary
    /// expression over the metadata value and the rule value, both read as the rule's MetadataType;
    /// Contains/ContainsNot test the metadata text for the rule text.
    /// </summary>
    public class RulesEngine
    {
        /// <summary>
        /// True when every rule holds for the field of the same name; a rule whose field is missing,
        /// whose values do not read as its type or whose operator does not apply to it fails.
        /// </summary>
        public bool Match(List<NeonField> metaData, List<MetaDataRuleModel> rules)
        {
            if (rules == null)
            {
                return true;
            }

            return rules.All(rule =>
            {
                var field = metaData?.FirstOrDefault(f => string.Equals(f.Name, rule.Name, StringComparison.OrdinalIgnoreCase));
                return field != null && Match(field, rule);
            });
        }

        private static bool Match(NeonField field, MetaDataRuleModel rule)
        {
            if (rule.Operator == OperatorEnum.Contains || rule.Operator == OperatorEnum.ContainsNot)
            {
                var contains = (field.Value ?? string.Empty).IndexOf(rule.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
                return rule.Operator == OperatorEnum.Contains ? contains : !contains;
            }

            if (rule.Operator == OperatorEnum.NonDefined || !Enum.IsDefined(typeof(OperatorEnum), rule.Operator))
            {
                return false;
            }

            Expression left = ToConstant(field.Value, rule.MetadataType);
            Expression right = ToConstant(rule.Value, rule.MetadataType);
            if (left == null || right == null)
            {
                return false;
            }

            if (rule.MetadataType == DataType.String)
            {
                left = Expression.Call(typeof(string).GetMethod(nameof(string.Compare), new[] { typeof(string), typeof(string), typeof(StringComparison) }),
                    left, right, Expression.Constant(StringComparison.OrdinalIgnoreCase));
                right = Expression.Constant(0);
            }

            try
            {
                var body = Expression.MakeBinary((ExpressionType)(int)rule.Operator, left, right);
                return Expression.Lambda<Func<bool>>(body).Compile()();
            }
            catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
            {
                // the operator is not defined for this type (e.g. AndAlso on numbers)
                return false;
            }
        }

        private static ConstantExpression ToConstant(string value, DataType dataType)
        {
            switch (dataType)
            {
                case DataType.String:
                    return Expression.Constant(value, typeof(string));
                case DataType.Number:
                    return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? Expression.Constant(number) : null;
                case DataType.Int:
                    return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) ? Expression.Constant(integer) : null;
                case DataType.Boolean:
                    return bool.TryParse(value, out var boolean) ? Expression.Constant(boolean) : null;
                case DataType.DateTime:
                case DataType.Date:
                    if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                    {
                        return null;
                    }
                    return Expression.Constant(dataType == DataType.Date ? date.Date : date);
                default:
                    return null;
            }
        }
    }
}
