/*
 * Reflection helpers that test for and set public members by name, converters from short text
 * codes to booleans and gender labels, and small null, DBNull, enum and exception helpers usable
 * on any value. Each is an independent static extension with no shared state.
 */
namespace CysaFen.SyncSide
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Reflection;

    public static class Extensions
    {
        /// <summary>
        /// GetMethod(name) with no flags searches public static and instance methods; overloads
        /// make it throw AmbiguousMatchException, which counts as a match.
        /// </summary>
        public static bool HasMethod(this object objectToCheck, string methodName)
        {
            try
            {
                var type = objectToCheck.GetType();
                return type.GetMethod(methodName) != null;
            }
            catch (AmbiguousMatchException)
            {
                // ambiguous means there is more than one result,
                // which means: a method with that name does exist
                return true;
            }
        }
        /// <summary>
        /// The first letter is upper-cased, so "name" sets Name; an empty propertyName throws
        /// IndexOutOfRangeException, and when no public instance property matches nothing is set
        /// and no error is raised.
        /// </summary>
        public static void SetProperty(this object objectToCheck, string propertyName, object value)
        {
            string properCase = propertyName[0].ToString().ToUpper() + propertyName.Substring(1);
            var type = objectToCheck.GetType();
            if (objectToCheck.HasProperty(properCase))
                type.GetProperty(properCase).SetValue(objectToCheck, value);
        }
        /// <summary>
        /// Only public instance properties count, after the same first-letter upper-casing; more
        /// than one match also counts as found.
        /// </summary>
        public static bool HasProperty(this object objectToCheck, string propertyName)
        {
            try
            {
                string properCase = propertyName[0].ToString().ToUpper() + propertyName.Substring(1);
                var type = objectToCheck.GetType();
                return type.GetProperty(properCase, BindingFlags.Public | BindingFlags.Instance) != null;
            }
            catch (AmbiguousMatchException)
            {
                // ambiguous means there is more than one result,
                // which means: a method with that name does exist
                return true;
            }
        }
        public static bool ConvertSLToBool(this string value)
        {
            // Input is lower-cased and trimmed, so " YES " gives true; only y, yes, t and true
            // give true, any other text, empty included, gives false, and a null value throws
            // NullReferenceException.
            switch (value.ToLower().Trim())
            {
                case "y":
                    return true;
                case "n":
                    return false;
                case "yes":
                    return true;
                case "no":
                    return false;
                case "t":
                    return true;
                case "f":
                    return false;
                case "true":
                    return true;
                case "false":
                    return false;
                case "":
                    return false;
                default:
                    return false;
            }
        }
        public static string ConvertSLSexToGender(this string sex)
        {
            // Not trimmed: "M" gives Male, but " m" comes back unchanged, as does any unlisted
            // code.
            switch (sex.ToLower())
            {
                case "gaweca": return "Male"; //This is to correct an issue from StarLIMS GAWACA
                case "weca": return "Female"; //This is to correct an issue from StarLIMS GAWACA
                case "f": return "Female";
                case "m": return "Male";
                case "u": return "Unknown";
                case "": return "";
                default: return sex;
            }

        }
        public static object DbNullToNull(this object obj)
        {
            switch (obj)
            {
                case DBNull noop:
                case null: return null;
            }
            return obj;
        }
        public static string ToStringFromObject(this object obj)
        {
            if (obj == null)
                return "";
            // Null becomes empty text and other values are trimmed, so "  A1 " gives "A1".
            string s = obj.ToString().Trim();
            if (s == "[]")  //This has to do with Things in OrderResult 
                return "";
            return s;
        }
        public static object NullToDbNull(this object obj)
        {
            return obj ?? DBNull.Value;
        }
        public static bool IsDbNull(this object obj)
        {
            return (obj is DBNull);
        }
        /// <summary>
        /// With no default given, a null int? gives 0; DefaultIfNull(5) on null gives 5.
        /// </summary>
        public static T DefaultIfNull<T>(this T? obj, T defaultValue = default) where T : struct
        {
            return obj ?? defaultValue;
        }

        public static string EnumToString(this Enum obj)
        {
            // Enum.GetName returns null for a value with no defined name, such as a combination of
            // flags.
            return Enum.GetName(obj.GetType(), obj);
        }

        /// <summary>
        /// Follows InnerException to the deepest one; an exception without an inner one is returned
        /// itself.
        /// </summary>
        public static Exception GetInnerException(this Exception ex)
        {
            Exception original = ex;
            while (original.InnerException != null)
            {
                original = original.InnerException;
            }
            return original;
        }


    }


}
