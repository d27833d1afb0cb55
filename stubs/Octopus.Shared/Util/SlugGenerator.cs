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
        => GenerateSlug(name, isTaken, int.MaxValue);

    /// <summary>
    /// As above, with no slug tried longer than <paramref name="maximumLength"/> (see <see cref="GenerateSlugAsync(string, Func{string, CancellationToken, Task{bool}}, int, CancellationToken)"/>).
    /// </summary>
    public static string GenerateSlug(string name, Func<string, bool> isTaken, int maximumLength)
        => GenerateSlugAsync(name, (slug, _) => Task.FromResult(isTaken(slug)), maximumLength, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// As <see cref="GenerateSlug"/>, with a check that asks a store whether a slug is in use.
    /// </summary>
    public static Task<string> GenerateSlugAsync(string name, Func<string, CancellationToken, Task<bool>> isTaken, CancellationToken cancellationToken)
        => GenerateSlugAsync(name, isTaken, int.MaxValue, cancellationToken);

    /// <summary>
    /// As above, with the base slug cut to leave room for the "-n" suffix, so that no slug tried is
    /// longer than <paramref name="maximumLength"/>.
    /// </summary>
    public static async Task<string> GenerateSlugAsync(string name, Func<string, CancellationToken, Task<bool>> isTaken, int maximumLength, CancellationToken cancellationToken)
    {
        if (maximumLength < 1) throw new ArgumentOutOfRangeException(nameof(maximumLength), maximumLength, "A slug needs room for at least one character.");
        var baseSlug = Slugify(name);
        var slug = Truncate(baseSlug, maximumLength);
        for (var i = 1; await isTaken(slug, cancellationToken); i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var suffix = $"-{i}";
            if (suffix.Length >= maximumLength) throw new InvalidOperationException($"No free slug of at most {maximumLength} characters is left for '{name}'.");
            slug = Truncate(baseSlug, maximumLength - suffix.Length).TrimEnd('-') + suffix;
        }

        return slug;
    }

    static string Truncate(string slug, int maximumLength)
        => slug.Length <= maximumLength ? slug : slug.Substring(0, maximumLength).TrimEnd('-');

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
