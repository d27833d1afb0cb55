/*
 * Builds T-SQL LIKE patterns that match the given text as a literal substring.
 */
namespace Octopus.Core.Persistence
{
    // https://docs.microsoft.com/en-us/sql/t-sql/language-elements/like-transact-sql?view=sql-server-2017
    public static class StringExtensionMethods
    {
        public static string ToLikeParameter(this string value)
        {
            return $"%{EscapeForLikeComparison(value)}%";
        }

        public static string EscapeForLikeComparison(string value)
        {
            // The "[" is escaped first, so the brackets added for "%" and "_" are not escaped
            // again; for example, "a_b%" becomes "a[_]b[%]".
            return value.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }
    }
}
