using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Builds a list such as "a, b and c": one item gives "a", two give "a and b", and an empty
        /// list gives an empty string.
        /// </summary>
        public static string EnglishAnd(this IReadOnlyList<object> items)
        {
            if (items.Count == 0)
                return "";

            if (items.Count == 1)
                return "" + items[0];

            return string.Join(", ", items.Take(items.Count - 1)) + " and " + items.Last();
        }

        /// <summary>
        /// Removes length characters from the end, so "abcdef" with 2 gives "abcd"; a length equal
        /// to or longer than the string throws.
        /// </summary>
        public static string CutOffEnd(this string str, int length)
        {
            if (str.Length <= length)
                throw new ArgumentException("length is more than the length of the string", nameof(length));
            return str.Substring(0, str.Length - length);
        }

        public static string ToMaskedConnectionString(this string connectionString)
        {
            // Parsing with DbConnectionStringBuilder means a connection string that cannot be
            // parsed throws here.
            var connectionStringBuilder = new DbConnectionStringBuilder {ConnectionString = connectionString};
            // Only a key named "password" or "pwd" is masked; the text comes back in the builder's own
            // format.
            if (connectionStringBuilder.ContainsKey("password"))
                connectionStringBuilder["password"] = "********";
            if (connectionStringBuilder.ContainsKey("pwd"))
                connectionStringBuilder["pwd"] = "********";
            return connectionStringBuilder.ToString();
        }

        public static string EnsureWindowsLineEndings(this string str)
        {
            // Stripping every carriage return first stops existing "\r\n" pairs from turning into
            // "\r\r\n".
            return str.Replace("\r", "").Replace("\n", "\r\n");
        }

        public static string EnsureUnixLineEndings(this string str)
        {
            return str.Replace("\r", "");
        }

        /// <summary>
        /// Quotes for PowerShell first, then escapes double quotes so the value survives as one
        /// command-line argument.
        /// </summary>
        public static string EscapeAndQuoteForPowerShellCommandLineArgument(this string str)
        {
            var stringEscaping = EscapeAndQuoteForPowerShell(str);

            return stringEscaping.Replace("\"", "\\\"");
        }

        public static string EscapeAndQuoteForPowerShell(this string str)
        {
            // A single quote is doubled inside single quotes, and null is treated as an empty
            // string.
            var escaped = (str ?? "").Replace("'", "''");

            // If the string ends with a backlash followed by a quote, it will
            // prevent the tailing quote from being added. So double escape.
            if (escaped.EndsWith("\\"))
                escaped = escaped + "\\";

            return "'" + escaped + "'";
        }

        public static string EscapeAndQuoteForBash(this string str)
        {
            // Backslashes, double quotes and backticks are backslash-escaped, and null is treated as
            // an empty string. Escaping every backslash also keeps a trailing backslash from
            // swallowing the closing quote. A dollar sign stays unescaped, so paths such as
            // "$HOME/.octopus" still expand.
            var escaped = (str ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`");

            return "\"" + escaped + "\"";
        }

        public static ReferenceCollection SplitCsv(this string csv)
        {
            // Empty entries are dropped, so "a,,b" gives two items; entries are not trimmed, so
            // spaces after commas stay.
            return (csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToReferenceCollection();
        }

        public static string ToCsv(this IEnumerable<string> values)
        {
            return string.Join(", ", values);
        }
    }
}
