using System.Collections.Generic;
using System.Text;

namespace Octopus.Core.Extensions
{
    public static class StringBuilderExtensionMethods
    {
        public static void AppendLines(this StringBuilder sb, IEnumerable<string> lines)
        {
            // Each line is followed by a newline, so lines that already end with one gain a blank
            // line after them.
            foreach (var line in lines)
            {
                sb.AppendLine(line);
            }
        }
    }
}
