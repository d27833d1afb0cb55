/*
 * Adds the three heading levels used by the master key reports. H1 upper-cases the heading between
 * two 80-character '=' rules. H2 adds a blank line and sets the heading between two '-' rules. H3
 * adds a blank line, the heading and one '-' rule beneath it. Each returns the same builder for
 * chaining.
 */
using System;
using System.Text;

namespace Octopus.Core.Features.MasterKey.Reports
{
    public static class ReportStringBuilderExtensionMethods
    {
        public static StringBuilder AppendH1(this StringBuilder sb, string heading)
        {
            sb.AppendLine(new string('=', 80));
            sb.AppendLine(heading.ToUpper());
            sb.AppendLine(new string('=', 80));

            return sb;
        }

        public static StringBuilder AppendH2(this StringBuilder sb, string heading)
        {
            sb.AppendLine();
            sb.AppendLine(new string('-', 80));
            sb.AppendLine(heading);
            sb.AppendLine(new string('-', 80));

            return sb;
        }

        public static StringBuilder AppendH3(this StringBuilder sb, string heading)
        {
            sb.AppendLine();
            sb.AppendLine(heading);
            sb.AppendLine(new string('-', 80));

            return sb;
        }
    }
}
