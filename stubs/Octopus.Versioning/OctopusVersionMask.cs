// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Octopus.Versioning.Octopus;

/// <summary>
/// A release number with placeholders: each numeric part may be a number, 'i' (one more than the
/// latest release's part) or 'c' (the latest release's part), e.g. "1.2.i" or "2024.c.i". Once a
/// part has been incremented, the 'i' and 'c' parts after it restart at 0.
/// </summary>
public class OctopusVersionMask
{
    internal OctopusVersionMask(string text, string[] parts, string release, string metadata, bool isMask)
    {
        Text = text;
        Parts = parts;
        Release = release;
        Metadata = metadata;
        IsMask = isMask;
    }

    public string Text { get; }
    internal string[] Parts { get; }
    internal string Release { get; }
    internal string Metadata { get; }

    /// <summary>True when any part is a placeholder.</summary>
    public bool IsMask { get; }

    /// <summary>
    /// The newest of <paramref name="versions"/> whose parts agree with every fixed number of the mask
    /// (all of them when several compare equal), or an empty list.
    /// </summary>
    public List<IVersion> GetLatestMaskedVersions(List<IVersion> versions)
    {
        var matching = versions.Where(Matches).ToList();
        if (matching.Count == 0) return matching;
        var newest = matching.Max()!;
        return matching.Where(v => v.CompareTo(newest) == 0).ToList();
    }

    bool Matches(IVersion version)
    {
        int[] values = [version.Major, version.Minor, version.Patch, version.Revision];
        for (var i = 0; i < Parts.Length && i < 4; i++)
        {
            if (int.TryParse(Parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var number) && values[i] != number)
                return false;
        }
        return true;
    }
}

public class OctopusVersionMaskParser
{
    static readonly Regex Pattern = new(
        @"^(?<parts>(\d+|[ic])(\.(\d+|[ic])){0,3})(-(?<release>[^+]*))?(\+(?<metadata>.*))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Reads <paramref name="text"/> as a mask; text that is no mask gives one whose <see cref="OctopusVersionMask.IsMask"/> is false.</summary>
    public OctopusVersionMask Parse(string? text)
    {
        var match = Pattern.Match(text?.Trim() ?? string.Empty);
        if (!match.Success) return new OctopusVersionMask(text ?? string.Empty, Array.Empty<string>(), string.Empty, string.Empty, false);
        var parts = match.Groups["parts"].Value.ToLowerInvariant().Split('.');
        var release = match.Groups["release"].Value;
        var isMask = parts.Any(IsPlaceholder) || release.Split('.').Any(IsPlaceholder);
        return new OctopusVersionMask(text!, parts, release, match.Groups["metadata"].Value, isMask);
    }

    /// <summary>
    /// The version <paramref name="mask"/> gives after <paramref name="latest"/> (no release yet: every
    /// placeholder is 0). A text that is no mask comes back as the version it names.
    /// </summary>
    public IVersion ApplyMask(string mask, IVersion? latest)
    {
        var parsed = Parse(mask);
        if (!parsed.IsMask) return new OctopusVersionParser().Parse(mask);

        int[] current = latest == null ? [0, 0, 0, 0] : [latest.Major, latest.Minor, latest.Patch, latest.Revision];
        var result = new int[4];
        var incremented = false;
        for (var i = 0; i < parsed.Parts.Length; i++)
        {
            switch (parsed.Parts[i])
            {
                case "i":
                    result[i] = incremented || latest == null ? 0 : current[i] + 1;
                    incremented = true;
                    break;
                case "c":
                    result[i] = incremented ? 0 : current[i];
                    break;
                default:
                    var number = int.Parse(parsed.Parts[i], CultureInfo.InvariantCulture);
                    if (latest != null && number != current[i]) incremented = true;
                    result[i] = number;
                    break;
            }
        }

        var release = parsed.Release;
        if (release.Length > 0)
        {
            var latestLabels = latest?.ReleaseLabels.ToArray() ?? Array.Empty<string>();
            var labels = release.Split('.');
            for (var i = 0; i < labels.Length; i++)
            {
                var previous = i < latestLabels.Length && int.TryParse(latestLabels[i], out var n) ? n : (int?)null;
                if (labels[i].Equals("i", StringComparison.OrdinalIgnoreCase))
                    labels[i] = (incremented || previous == null ? 0 : previous.Value + 1).ToString(CultureInfo.InvariantCulture);
                else if (labels[i].Equals("c", StringComparison.OrdinalIgnoreCase))
                    labels[i] = (incremented || previous == null ? 0 : previous.Value).ToString(CultureInfo.InvariantCulture);
            }
            release = string.Join(".", labels);
        }

        var text = string.Join(".", result.Take(Math.Max(parsed.Parts.Length, 1)).Select(p => p.ToString(CultureInfo.InvariantCulture)));
        if (release.Length > 0) text += "-" + release;
        if (parsed.Metadata.Length > 0) text += "+" + parsed.Metadata;
        return new OctopusVersionParser().Parse(text);
    }

    static bool IsPlaceholder(string part) => part.Equals("i", StringComparison.OrdinalIgnoreCase) || part.Equals("c", StringComparison.OrdinalIgnoreCase);
}
