using System;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace CalvaDor.Web
{
    [PublicAPI]
    public static class UrlExtensionMethods
    {
        /// <summary>
        /// Spaces become "+" and percent escapes are lowercased; "a b/c" gives "a+b%2fc".
        /// </summary>
        public static string UrlEncode(this string input)
        {
            //We want to make sure that any encoded string is lowercase, to match what WebUtility.UrlDecode expects to be returned
            //from the Client. string.ToLower() causes encoding issues on Linux Server, thus we have a custom ToLower
            return Regex.Replace(Uri.EscapeDataString(input).Replace("%20", "+"), "(%[0-9A-F][0-9A-F])", c => { return c.Value.ToLower(); });
        }

        /// <summary>
        /// Because "+" is read as a space, a literal plus must arrive encoded as %2B.
        /// </summary>
        public static string UrlDecode(this string input)
        {
            //We want to strip + before unescaping the string to avoid decoding it esagerration. See https://www.w3.org/TR/REC-html40/interact/forms.html#h-17.13.4.1
            return Uri.UnescapeDataString(input.Replace("+", "%20"));
        }
    }
}
