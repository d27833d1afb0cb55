using System.Collections.Generic;
using System.Text;

namespace Octopus.Core.Extensions
{
    public static class StringBuilderExtensionMethods
    {
        public static void AppendLines(this StringBuilder sb, IEnumerable<string> lines)
        {
            // No separator is appended, so lines are concatenated unless each already ends with a
            // newline.
            foreach (var line in lines)
            {
                sb.Append(line);
            }
        }
    }
}
