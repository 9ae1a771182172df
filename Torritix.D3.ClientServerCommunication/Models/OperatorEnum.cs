/*
 * Names comparison and logical operators with explicit numbers that are not in order, so casting
 * 13 gives Equal. Enum.Parse matches member names such as Equal, not the names in the comments.
 */
namespace Torritix.D3.ClientServerCommunication.Models
{
    public enum OperatorEnum
    {
        // OPERATOR_EQ
        Equal = 13,

        // OPERATOR_NE
        NotEqual = 35,

        // OPERATOR_LT
        LessThan = 20,

        // OPERATOR_LE
        LessThanOrEqual = 21,

        // OPERATOR_GT
        GreaterThan = 15,

        // OPERATOR_GE
        GreaterThanOrEqual = 16,

        // OPERATOR_LIKE
        Contains = 200,

        //OPERATOR_NLIKE
        ContainsNot = 201,

        // OPERATOR_LAND
        AndAlso = 3,

        // OPERATOR_LXOR
        ExclusiveOr = 14,


        // OPERATOR_LOR
        OrElse = 37,
    }
}
