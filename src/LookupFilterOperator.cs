/*
 * Lookup filter operators numbered 0 to 6; StartsWith is the default.
 */
namespace CysaFen
{
    public enum LookupFilterOperator
    {
        StartsWith,
        Contains,
        Equals,
        NotEqual,
        IsNull,
        IsNotNull,
        NotContain
    }
}
