// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Text;

namespace Octopus.Shared.Util;

/// <summary>
/// Makes a slug from a name: lower-case letters and digits in runs joined by single dashes
/// ("My Tenant (EU)" → "my-tenant-eu"), the form the slug check accepts.
/// </summary>
public static class SlugGenerator
{
    /// <summary>
    /// The slug of <paramref name="name"/>; while <paramref name="isTaken"/> says it is in use, the
    /// next of "slug-1", "slug-2", ... is tried.
    /// </summary>
    public static string GenerateSlug(string name, Func<string, bool> isTaken)
    {
        var baseSlug = Slugify(name);
        var slug = baseSlug;
        for (var i = 1; isTaken(slug); i++)
            slug = $"{baseSlug}-{i}";
        return slug;
    }

    static string Slugify(string? name)
    {
        var builder = new StringBuilder();
        var pendingDash = false;
        foreach (var c in (name ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (char.IsLetterOrDigit(c))
            {
                if (pendingDash && builder.Length > 0) builder.Append('-');
                builder.Append(char.ToLowerInvariant(c));
                pendingDash = false;
            }
            else if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                pendingDash = true;
            }
        }

        return builder.ToString();
    }
}
