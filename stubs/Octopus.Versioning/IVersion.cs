// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Versioning;

/// <summary>The kinds of version this program reads: each feed type names the one its packages use.</summary>
public enum VersionFormat
{
    Semver = 0,
    /// <summary>The same format as <see cref="Semver"/>, under the name the storage code uses.</summary>
    Semantic = Semver,
    Maven = 1,
    Docker = 2,
    Octopus = 3,
    General = 4
}

/// <summary>A parsed version of any format: numeric parts, pre-release labels and metadata.</summary>
public interface IVersion : IComparable, IComparable<IVersion>, IEquatable<IVersion>
{
    int Major { get; }
    int Minor { get; }
    int Patch { get; }
    int Revision { get; }
    /// <summary>The four numeric parts as a <see cref="System.Version"/>.</summary>
    Version Version { get; }
    bool IsPrerelease { get; }
    IEnumerable<string> ReleaseLabels { get; }
    /// <summary>The pre-release labels joined with '.', or empty.</summary>
    string Release { get; }
    bool HasMetadata { get; }
    string Metadata { get; }
    /// <summary>The text the version was read from.</summary>
    string OriginalString { get; }
    VersionFormat Format { get; }
}
