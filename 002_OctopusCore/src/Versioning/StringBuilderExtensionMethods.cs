/*
 * Appends an integer in invariant-culture form, so version numbers are written the same under
 * every locale, with zero appended directly as '0'.
 */
using System.Globalization;
using System.Text;

namespace Octopus.Core.Versioning;

internal static class StringBuilderExtensionMethods
{
    public static void AppendInt(this StringBuilder sb, int value)
    {
        if (value == 0)
        {
            sb.Append('0');
            return;
        }

        sb.Append(string.Format(CultureInfo.InvariantCulture, "{0}", value));
    }
}
