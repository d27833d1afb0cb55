// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Octopus.Versioning.Maven;

/// <summary>
/// A Maven version: numbers separated by '.', then a qualifier after '-' (or straight after the
/// numbers). SNAPSHOT and the alpha/beta/milestone/rc qualifiers make it a pre-release; "final",
/// "ga" and "release" are plain releases.
/// </summary>
public class MavenVersion : VersionBase
{
    static readonly string[] ReleaseQualifiers = ["", "final", "ga", "release"];

    public MavenVersion(int major, int minor, int patch, int revision, string qualifier, string originalString)
        : base(major, minor, patch, revision, ReleaseQualifiers.Contains(qualifier.ToLowerInvariant()) ? null : qualifier.Split('.', '-'), null, originalString)
    {
        Qualifier = qualifier;
    }

    public string Qualifier { get; }
    public override VersionFormat Format => VersionFormat.Maven;
    public override bool IsPrerelease => ReleaseLabels.Any();
}

public class MavenVersionParser
{
    static readonly Regex Pattern = new(@"^(?<numbers>\d+(\.\d+){0,3})?[-._]?(?<qualifier>.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public MavenVersion Parse(string? input)
    {
        var text = (input ?? string.Empty).Trim();
        var match = Pattern.Match(text);
        var numbers = match.Groups["numbers"].Success
            ? match.Groups["numbers"].Value.Split('.').Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : int.MaxValue).ToArray()
            : Array.Empty<int>();
        int Part(int i) => i < numbers.Length ? numbers[i] : 0;
        return new MavenVersion(Part(0), Part(1), Part(2), Part(3), match.Groups["qualifier"].Value, text);
    }
}

/// <summary>
/// A Maven artifact coordinate (group, artifact, version, packaging, classifier) and the paths a
/// Maven repository keeps its files under.
/// </summary>
public class MavenPackageID
{
    public const string Separator = ":";

    public MavenPackageID(string group, string artifact, string? version = null, string? packaging = null, string? classifier = null)
    {
        Group = group?.Trim() ?? throw new ArgumentNullException(nameof(group));
        Artifact = artifact?.Trim() ?? throw new ArgumentNullException(nameof(artifact));
        Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        Packaging = string.IsNullOrWhiteSpace(packaging) ? null : packaging.Trim();
        Classifier = string.IsNullOrWhiteSpace(classifier) ? null : classifier.Trim();
    }

    public string Group { get; }
    public string Artifact { get; }
    public string? Version { get; }
    public string? Packaging { get; }
    public string? Classifier { get; }

    /// <summary>The version read as a Maven version, or null without one.</summary>
    public IVersion? SemanticVersion => Version == null ? null : new MavenVersionParser().Parse(Version);

    /// <summary>"group:artifact" (with ":packaging" and ":classifier" when given), the id packages are known by.</summary>
    public string DisplayName => string.Join(Separator, new[] { Group, Artifact, Packaging, Classifier }.Where(p => !string.IsNullOrEmpty(p)));

    string GroupPath => "/" + Group.Replace('.', '/') + "/" + Artifact;

    public string GroupMetadataPath => GroupPath + "/maven-metadata.xml";
    public string GroupVersionMetadataPath => GroupPath + "/" + Version + "/maven-metadata.xml";
    public string DefaultGroupVersionPomPath => GroupPath + "/" + Version + "/" + Artifact + "-" + Version + ".pom";
    public string DefaultArtifactPath => ArtifactPath(Version);

    /// <summary>The pom of a snapshot build whose timestamped version is <paramref name="snapshotVersion"/>.</summary>
    public string SnapshotGroupVersionPomPath(string? snapshotVersion) => GroupPath + "/" + Version + "/" + Artifact + "-" + (snapshotVersion ?? Version) + ".pom";

    /// <summary>The artifact of a snapshot build whose timestamped version is <paramref name="snapshotVersion"/>.</summary>
    public string SnapshotArtifactPath(string? snapshotVersion) => ArtifactPath(snapshotVersion ?? Version);

    string ArtifactPath(string? fileVersion)
        => GroupPath + "/" + Version + "/" + Artifact + "-" + fileVersion +
           (string.IsNullOrEmpty(Classifier) ? "" : "-" + Classifier) +
           (string.IsNullOrEmpty(Packaging) ? "" : "." + Packaging);

    /// <summary>Reads the "group:artifact[:packaging[:classifier]]" ids users type, with an optional version.</summary>
    public static MavenPackageID CreatePackageIdFromOctopusInput(string input, IVersion? version = null)
        => CreatePackageIdFromOctopusInput(input, version?.ToString());

    public static MavenPackageID CreatePackageIdFromOctopusInput(string input, string? version)
    {
        var parts = (input ?? throw new ArgumentNullException(nameof(input))).Split(Separator);
        if (parts.Length < 2 || parts.Length > 4 || parts.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException($"'{input}' is not a Maven package id: it must be group:artifact, group:artifact:packaging or group:artifact:packaging:classifier.", nameof(input));
        return new MavenPackageID(parts[0], parts[1], version, parts.Length > 2 ? parts[2] : null, parts.Length > 3 ? parts[3] : null);
    }

    public override string ToString() => DisplayName + (Version == null ? "" : Separator + Version);
}

/// <summary>
/// A Maven version string made sortable in Maven's order (numbers compared as numbers, so 1.10
/// sorts above 1.9; a pre-release qualifier below its release), read with <see cref="MavenVersionParser"/>.
/// </summary>
public class ComparableVersion : IComparable<ComparableVersion>, IComparable
{
    readonly MavenVersion version;

    public ComparableVersion(string? version)
    {
        this.version = new MavenVersionParser().Parse(version);
    }

    public int CompareTo(ComparableVersion? other) => other is null ? 1 : version.CompareTo(other.version);

    public int CompareTo(object? obj) => CompareTo(obj as ComparableVersion);

    public override string ToString() => version.ToString();
}
