// Stand-in for the deployment tool's consolidated-package library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Calamari.ConsolidatedPackage.Api;

/// <summary>Opens the consolidated package file (a zip), a new stream on each call; the caller disposes it.</summary>
public interface IConsolidatedPackageStreamProvider
{
    Stream OpenStream();
}

/// <summary>
/// One zip that holds the deployment tool for every flavour and platform: an index of what it holds,
/// and the files of one flavour's package for one platform.
/// </summary>
public interface IConsolidatedPackage
{
    IConsolidatedPackageIndex Index { get; }

    /// <summary>
    /// The files of a flavour's package for a platform (the package id after the flavour id, e.g.
    /// "linux-x64"), each as its path inside the package, its length and a stream of its content.
    /// A stream is only good until the next item is taken.
    /// </summary>
    IEnumerable<(string name, long size, Stream source)> ExtractCalamariPackage(string flavour, string packageId);
}

/// <summary>What a consolidated package holds.</summary>
public interface IConsolidatedPackageIndex
{
    /// <summary>Every package that can be taken out: one per flavour and platform ("Calamari.linux-x64"), or the flavour itself when it names no platform.</summary>
    IEnumerable<Package> GetAvailablePackages();

    /// <summary>The index entry of a flavour; throws when the package holds no such flavour.</summary>
    Package GetPackage(string flavour);

    /// <summary>An entry of the index.</summary>
    public class Package
    {
        public Package(string packageId, string version, bool isNupkg)
        {
            PackageId = packageId;
            Version = version;
            IsNupkg = isNupkg;
        }

        public string PackageId { get; }

        public string Version { get; }

        /// <summary>True when the package's files already are a NuGet package's (they carry their own nuspec).</summary>
        public bool IsNupkg { get; }
    }
}
