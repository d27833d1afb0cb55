using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Extensions
{
    public static class StringExtensionMethods
    {
        public static string[] SplitByNewLines(this string str)
        {
            // Splitting on each character separately turns "\r\n" into an empty piece, which is
            // removed along with blank or whitespace-only lines.
            return str.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public static string EnglishAnd(this IReadOnlyList<object> items)
        {
            if (items.Count == 0)
                return "";
            if (items.Count == 1)
                return items[0]?.ToString() ?? "";
            // With three items this gives "a, b and c", with no comma before "and".
            return string.Join(", ", items.Take(items.Count - 1)) + " and " + items.Last();
        }

        /// <summary>
        /// Returns a new string with <param name="length"></param> characters removed
        /// from the end of the string.
        /// </summary>
        public static string CutOffEnd(this string str, int length)
        {
            // Removing the whole length also throws, so the result is never empty.
            if (str.Length <= length)
                throw new ArgumentException("length is more than the length of the string", "length");

            return str.Substring(0, str.Length - length);
        }

        /// <summary>
        /// Returns a new string with <param name="suffixToRemove"></param> characters removed
        /// from the end of the string. If the string does not end with <param name="suffixToRemove"></param>
        /// the full original string is returned, no exception thrown
        /// </summary>
        public static string CutOffEnd(this string str, string suffixToRemove)
        {
            if (!str.EndsWith(suffixToRemove)) return str;
            return str.Substring(0, str.Length - suffixToRemove.Length);
        }

        /// <summary>
        /// Replaces the term (typically a constant in the model object) with
        /// the given text and throws an exception if the term is not found.
        /// </summary>
        public static string ReplaceOrThrow(this string before, string termToReplace, string replacement)
        {
            var after = before.Replace(termToReplace, replacement);
            // A replacement equal to the term also counts as not found and throws.
            if (after == before)
                throw new InvalidOperationException($"The term '{termToReplace}' was not found in string '{before}' and could not be replaced.");
            return after;
        }

        /// <summary>
        ///     Accepts the given connection string, masks the password portion, and returns
        ///     the new string.
        /// </summary>
        [NotNull]
        public static string ToMaskedConnectionString([NotNull] this string connectionString)
        {
            var builder = new DbConnectionStringBuilder {ConnectionString = connectionString};

            // Keys named "password" or "pwd" are masked; the builder's key lookup is
            // case-insensitive.
            if (builder.ContainsKey("password"))
                builder["password"] = "********";
            if (builder.ContainsKey("pwd"))
                builder["pwd"] = "********";

            return builder.ToString();
        }

        /// <summary>
        /// Ensures that the line endings of the given string are in keeping
        /// with Windows Environment.NewLine ("\r\n") 
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string EnsureWindowsLineEndings(this string str)
        {
            // Stripping every CR first means existing CRLF pairs and lone CRs do not produce
            // doubled CRs; a lone CR is dropped rather than converted.
            return str.Replace("\r", "").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Ensures that the line endings of the given string are in keeping
        /// with Unix ("\n") 
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string EnsureUnixLineEndings(this string str)
        {
            return str.Replace("\r", "");
        }
        
        public static string EscapeAndQuoteForPowerShellCommandLineArgument(this string str)
        {
            // Runs after the single-quote escaping, so the outer single quotes are kept and only
            // embedded double quotes get backslashes.
            return EscapeAndQuoteForPowerShell(str)
                .Replace("\"", "\\\""); // escape any double quotes that are included in the string once it's been quoted for powershell
        }
        
        public static string EscapeAndQuoteForPowerShell(this string str)
        {
            // https://ss64.com/ps/syntax-esc.html
            var escapedAndQuoted = (str ?? "").Replace("'", "''"); // escape any existing quotes with double quotes

            // if the string ends in a backlash then befire we put our own backslash at the end we need to escape it
            if (escapedAndQuoted.EndsWith(@"\"))
                escapedAndQuoted += @"\"; // escape so that our own backslash that gets added doesn't get consumed as an escape for the quote

            return "\'" + escapedAndQuoted + "\'";
        }

        public static string EscapeAndQuoteForBash(this string str)
        {
            // escape backslashes first, so one before a quote or at the end cannot end the quoting early, then double quotes and backticks ($ stays unescaped, so "$HOME/.octopus" still expands)
            var escapedAndQuoted = (str ?? "").Replace(@"\", @"\\").Replace("\"", "\\\"").Replace("`", "\\`");

            return "\"" + escapedAndQuoted + "\"";
        }

        public static string EscapeAndQuoteForLogValueDisplay(this string str)
        {
            // Throws on null input, unlike the quoting helpers above, which treat null as an empty
            // string.
            return "\'" + str.Replace("\r\n", @"\r\n")
                           .Replace("\n", @"\n")
                           .Replace("\t", @"\t") + "\'";
        }

        public static ReferenceCollection SplitCsv(this string csv)
        {
            return (csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToReferenceCollection();
        }

        /// <summary>
        /// Escapes the opening and closing curly braces of a string for safe use as part of a format string for use with string.Format()
        /// </summary>
        /// <param name="str">The string to escape.</param>
        /// <returns>The string with the curly braces escaped.</returns>
        public static string EscapeForStringFormat(this string str)
        {
            return str.Replace("{", "{{").Replace("}", "}}");
        }

        public static ReferenceCollection<T> SplitCsv<T>(this string csv) where T : TinyType<string>
        {
            if (csv == null) throw new ArgumentNullException(nameof(csv));
            // Whitespace-only entries are dropped and the rest are trimmed, so "a, ,b" becomes two
            // references.
            return csv.Split(",", StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Select(TinyType<string>.Create<T>)
                .ToReferenceCollection();
        }

        public static string ToCsv(this IEnumerable<string> values)
        {
            return string.Join(", ", values);
        }

        /// <summary>
        /// Determines whether the string represents a valid URL
        /// </summary>
        /// <param name="value">The URL.</param>
        /// <returns>
        /// True if URL is valid, otherwise false.
        /// </returns>
        public static bool IsValidUrl(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return Uri.TryCreate(value, UriKind.Absolute, out _);
        }

        public static bool IsAnOctostacheExpression(this string str)
        {
            // Checks only the outer "#{" and "}", so "#{a} and #{b}" also counts as a single
            // expression.
            return !string.IsNullOrEmpty(str) && str.TrimStart().StartsWith("#{") && str.TrimEnd().EndsWith('}');
        }

        /// <summary>
        /// Compare using StringComparison.OrdinalIgnoreCase
        /// </summary>
        /// <param name="s"></param>
        /// <param name="candidate"></param>
        /// <returns></returns>
        public static bool EqualsIgnoreCase(this string s, string candidate)
        {
            return string.Equals(s, candidate, StringComparison.OrdinalIgnoreCase);
        }

        public static string NullIfNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
        
        public static string NullIfNullOrWhitespace(this string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        
        public static string RemoveWhitespace(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Drops every '\0' character, so a value padded with null bytes reads as the plain value.
        /// </summary>
        public static string RemoveNullBytes(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Replace("\0", string.Empty);
        }

        public static string ToBase64(this string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        public static string ToBase32(this string input)
        {
            return Base32.Encode(Encoding.UTF8.GetBytes(input));
        }

        public static byte[] ToSha1(this string input)
        {
            using (var sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
        }

        public static byte[] ToSha256(this string input)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
        }

        public static string EnsureStringEndsWithANewLine(this string input)
        {
            var newLine = Environment.NewLine;
            return input.EndsWith(newLine) ? input : string.Concat(input, newLine);
        }

        /// <summary>
        /// Verifies if the given string is under a maximum number of characters.
        /// Not that this happens after the string has been tirmmed.
        /// </summary>
        /// <param name="input">The string to verify the length on.</param>
        /// <param name="maxLength">The maximum permitted lenght.</param>
        /// <returns>The trimmed string</returns>
        /// <exception cref="DomainException">Thrown if the length exceeds the maximum permitted lenght.</exception>
        public static string TrimAndVerifyLengthLessThan(this string input, int maxLength)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            input = input.Trim();
            // After the early return the input is non-null, so the null-conditional here never
            // takes effect.
            if (input?.Length > maxLength)
                throw new DomainException($"The input must not exceed {maxLength} characters. Current length is {input.Length} characters.");

            return input;
        }

        /// <summary>
        /// Converts the first char in a string to upper case. Returns an empty string if the original string was empty
        /// </summary>
        public static string FirstCharToUpper(this string input)
        {
            // Throws on null input; ToUpper uses the current culture, unlike ToCamelCase.
            return input == "" ? input : string.Concat(input[0].ToString().ToUpper().AsSpan(), input.AsSpan(1));
        }

        /// <summary>
        /// Converts a string to camel case (using the built in ToLowerInvariant() and ToUpperInvariant methods).
        /// </summary>
        public static string ToCamelCase(this string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return input;

            var output = new StringBuilder(input.Length);

            var isStart = true;
            var doNextUpper = true;

            for (var i = 0; i < input.Length; i++)
            {
                var character = input[i];

                if (!char.IsLetterOrDigit(character))
                {
                    isStart = true;
                    continue;
                }

                // A lower-to-upper change starts a new word, so "fooBar" keeps its word break:
                // "my-fooBar" becomes "myFooBar".
                if (i > 0 && char.IsLower(input[i - 1]) && char.IsUpper(character))
                {
                    isStart = true;
                }

                if (isStart)
                {
                    // Only the very first word is lowercased; every later word start is
                    // uppercased.
                    if (doNextUpper)
                    {
                        output.Append(char.ToLowerInvariant(character));
                        doNextUpper = false;
                    }
                    else
                    {
                        output.Append(char.ToUpperInvariant(character));
                    }

                    isStart = false;
                }
                else
                {
                    output.Append(char.ToLowerInvariant(character));
                }
            }

            return output.ToString();
        }

        public static string DetectLineEnding(this string input)
        {
            // CRLF is checked first because any CRLF string also contains LF and would otherwise
            // be reported as Unix.
            if (input.Contains("\r\n", StringComparison.OrdinalIgnoreCase))
            {
                // We found a CRLF line ending so Windows.
                return "\r\n";
            }

            if (input.Contains('\n', StringComparison.OrdinalIgnoreCase))
            {
                // We found only a LF line ending so Unix.
                return "\n";
            }

            if (input.Contains('\r', StringComparison.OrdinalIgnoreCase))
            {
                // We found only a CR line ending so use the old Mac CR only style.
                // This is unlikely to be encountered but is potentially possible.
                return "\r";
            }

            // We did not find a line ending.
            return null;
        }
    }
}
