// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Text;

namespace Octopus.Shared.Util;

/// <summary>Makes URL slugs ("My Web App" → "my-web-app") for named documents.</summary>
public static class SlugGenerator
{
    /// <summary>
    /// The slug of the name: lower-case letters and digits, every other run of characters made one
    /// dash, no dash at either end. When <paramref name="isTaken"/> says the slug is in use, "-1",
    /// "-2", ... is appended until a free one is found.
    /// </summary>
    public static string GenerateSlug(string name, Func<string, bool> isTaken)
    {
        var baseSlug = ToSlug(name);
        if (!isTaken(baseSlug))
            return baseSlug;

        for (var suffix = 1; ; suffix++)
        {
            var candidate = $"{baseSlug}-{suffix}";
            if (!isTaken(candidate))
                return candidate;
        }
    }

    static string ToSlug(string name)
    {
        var builder = new StringBuilder(name.Length);
        var pendingDash = false;
        foreach (var c in name.Normalize(NormalizationForm.FormKD))
        {
            if (c < 128 && char.IsLetterOrDigit(c))
            {
                if (pendingDash && builder.Length > 0)
                    builder.Append('-');
                builder.Append(char.ToLowerInvariant(c));
                pendingDash = false;
            }
            else if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                pendingDash = true;
            }
        }

        return builder.Length == 0 ? "slug" : builder.ToString();
    }
}
