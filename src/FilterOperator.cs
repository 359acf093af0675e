/*
 * Filter operators stored in a byte, with explicit values 1 to 15; None is declared last but is 0,
 * the default of an unset field.
 */
namespace CysaFen
{
    public enum FilterOperator : byte
    {
        Contains = 1,
        Equals = 2,
        NotEqual = 3,
        IsNull = 4,
        IsNotNull = 5,
        DoesNotContain = 6,
        Between = 7,
        StartWith = 8,
        EndWith = 9,
        Greater = 10,
        GreaterEquals = 11,
        Less = 12,
        LessEquals = 13,
        Includes = 14,
        IncludesString = 15,
        None = 0
    }

}
