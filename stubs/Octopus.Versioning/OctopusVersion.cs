// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Octopus.Versioning.Octopus;

/// <summary>
/// The lenient version releases use: an optional 'v' prefix, one to four numbers, then any
/// pre-release text after '-' (or '.', '_' ...) and metadata after '+'. "v1.2", "1.2.3.4-beta.5+abc"
/// and "2024.1.1_hotfix" are all versions here.
/// </summary>
public class OctopusVersion : VersionBase
{
    public OctopusVersion(string? prefix, int major, int minor, int patch, int revision, string? release, string? releasePrefix, string? releaseCounter, string? metadata, string? originalString)
        : base(major, minor, patch, revision, string.IsNullOrEmpty(release) ? null : release.Split('.', '-', '_'), metadata, originalString)
    {
        Prefix = prefix ?? string.Empty;
        ReleaseText = release ?? string.Empty;
        ReleasePrefix = releasePrefix ?? string.Empty;
        ReleaseCounter = releaseCounter ?? string.Empty;
    }

    public string Prefix { get; }
    /// <summary>The pre-release text as written ("beta.5", "hotfix").</summary>
    public string ReleaseText { get; }
    /// <summary>The text part of the pre-release ("beta" of "beta.5").</summary>
    public string ReleasePrefix { get; }
    /// <summary>The number that ends the pre-release ("5" of "beta.5"), or empty.</summary>
    public string ReleaseCounter { get; }

    public override bool IsPrerelease => !string.IsNullOrEmpty(ReleaseText);
    public override VersionFormat Format => VersionFormat.Octopus;
}

/// <summary>Reads the lenient release versions <see cref="OctopusVersion"/> describes.</summary>
public class OctopusVersionParser
{
    static readonly Regex Pattern = new(
        @"^(?<prefix>[vV])?(?<major>\d+)(\.(?<minor>\d+))?(\.(?<patch>\d+))?(\.(?<revision>\d+))?(?<sep>[-._])?(?<release>[^+]*?)(\+(?<metadata>.*))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly Regex ReleaseParts = new(@"^(?<prefix>.*?)[.\-_]?(?<counter>\d+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Parses <paramref name="input"/>; throws when it does not start with a number (after an optional 'v').</summary>
    public OctopusVersion Parse(string? input)
        => TryParse(input, out var version) ? version : throw new ArgumentException($"'{input}' is not a valid version string.", nameof(input));

    public bool TryParse(string? input, out OctopusVersion version)
    {
        version = null!;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        var match = Pattern.Match(text);
        if (!match.Success) return false;
        var release = match.Groups["release"].Value;
        // Text straight after the numbers with no separator ("1.2beta") still counts as a release.
        if (release.Length > 0 && !match.Groups["sep"].Success && char.IsDigit(release[0])) return false;
        if (!Number(match.Groups["major"], out var major) || !Number(match.Groups["minor"], out var minor) ||
            !Number(match.Groups["patch"], out var patch) || !Number(match.Groups["revision"], out var revision))
            return false;
        var releaseMatch = ReleaseParts.Match(release);
        version = new OctopusVersion(match.Groups["prefix"].Value, major, minor, patch, revision, release,
            releaseMatch.Groups["prefix"].Value, releaseMatch.Groups["counter"].Value, match.Groups["metadata"].Value, input);
        return true;
    }

    static bool Number(Group group, out int value)
    {
        value = 0;
        return !group.Success || int.TryParse(group.Value, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
