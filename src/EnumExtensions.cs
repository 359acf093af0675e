/*
 * Turns an enum value into its constant name; undefined values give null.
 */
using System;

namespace CysaFen
{
    public static class EnumExtensions
    {
        public static string EnumToString(this Enum value)
        {
            return Enum.GetName(value.GetType(), value);
        }
    }
}
