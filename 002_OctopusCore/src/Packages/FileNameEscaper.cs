/*
 * Percent-encodes characters that cannot appear in file or directory names, and decodes such names
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Octopus.Core.Packages
{
    public static class FileNameEscaper
    {
        static readonly HashSet<char> InvalidCharacterSet = new HashSet<char>
        {
            '%',
            '<',
            '>',
            ':',
            '"',
            '/',
            '\\',
            '|',
            '?',
            '*',
            '@'
        };

        /// <summary>
        /// Builds a new array on each read. It lists only the set, not the control characters 0–31,
        /// which Escape also encodes.
        /// </summary>
        public static char[] EscapedCharacters => InvalidCharacterSet.ToArray();
        
        public static string Escape(string input)
        {
            var builder = new StringBuilder();
            // For example, "owner/app@x" becomes "owner%2Fapp%40x". '%' itself becomes "%25", so
            // an input that already contains "%2F" comes back unchanged after a round trip.
            // Characters outside the set, including non-ASCII ones, pass through as they are.
            foreach (var character in input)
            {
                // 0-31 are unprintable ascii chars so we can't type these
                if (character <= 31 || InvalidCharacterSet.Contains(character))
                {
                    // Use the percent encoding trick to escape the character
                    builder.Append(Uri.EscapeDataString(character.ToString()));
                }
                else
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        public static string Unescape(string input)
        {
            return Uri.UnescapeDataString(input);
        }
    }
}
