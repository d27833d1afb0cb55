// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Octopus.Versioning.Docker;

/// <summary>
/// A container image tag read as a version: a tag that starts with numbers ("1.2.3", "1.25-alpine",
/// "v2") takes them as its numeric parts and the rest as its pre-release text; any other valid tag
/// ("latest", "stable") is a version 0 whose label is the tag.
/// </summary>
public class DockerTag : VersionBase
{
    static readonly Regex ValidTag = new(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex Numbered = new(@"^[vV]?(?<numbers>\d+(\.\d+){0,3})(?:[-._+]?(?<rest>.*))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    DockerTag(int major, int minor, int patch, int revision, string release, string tag)
        : base(major, minor, patch, revision, release.Length == 0 ? null : new[] { release }, null, tag)
    {
    }

    public override VersionFormat Format => VersionFormat.Docker;

    public override string ToString() => OriginalString;

    public static DockerTag? TryParse(string? tag)
    {
        if (tag == null || !ValidTag.IsMatch(tag)) return null;
        var match = Numbered.Match(tag);
        if (!match.Success) return new DockerTag(0, 0, 0, 0, tag, tag);
        var numbers = match.Groups["numbers"].Value.Split('.').Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : int.MaxValue).ToArray();
        int Part(int i) => i < numbers.Length ? numbers[i] : 0;
        return new DockerTag(Part(0), Part(1), Part(2), Part(3), match.Groups["rest"].Value, tag);
    }
}
