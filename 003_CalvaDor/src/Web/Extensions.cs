/*
 * Form-style URL encoding and decoding where spaces become + and escapes are lower-cased, so "a
 * b/c" encodes to "a+b%2fc".
 */
using System.Text.RegularExpressions;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web
{
    public static class Extensions
    {
        public static string UrlEncode(this string input)
        {
            return Regex.Replace(System.Uri.EscapeDataString(input).Replace("%20", "+"), "(%[0-9A-F][0-9A-F])", c => c.Value.ToLower());
        }

        public static string UrlDecode(this string input)
        {
            return System.Uri.UnescapeDataString(input.Replace("+", "%20"));
        }
    }
}
