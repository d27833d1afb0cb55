// Stand-in for the deployment tool's consolidated-package library (outside code that no registry here serves): written from this program's calls.
using System.IO.Compression;
using System.Text.Json;
using Octopus.Calamari.ConsolidatedPackage.Api;

namespace Octopus.Calamari.ConsolidatedPackage;

/// <summary>
/// Reads a consolidated package: a zip whose "index.json" lists the flavours it holds
/// (<c>{"Packages":[{"PackageId":"Calamari","Version":"1.0.0","IsNupkg":false,"Platforms":["linux-x64"]}]}</c>)
/// and whose files for a flavour and platform lie under "&lt;flavour&gt;/&lt;platform&gt;/" (under
/// "&lt;flavour&gt;/" for a flavour that names no platform).
/// </summary>
public class ConsolidatedPackageFactory
{
    public const string IndexEntryName = "index.json";

    public IConsolidatedPackage LoadFrom(IConsolidatedPackageStreamProvider streamProvider)
    {
        using var stream = streamProvider.OpenStream();
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var indexEntry = zip.GetEntry(IndexEntryName) ?? throw new InvalidDataException($"The consolidated package has no {IndexEntryName}.");
        using var indexStream = indexEntry.Open();
        var document = JsonSerializer.Deserialize<IndexDocument>(indexStream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new InvalidDataException($"The consolidated package's {IndexEntryName} is empty.");
        return new ConsolidatedPackage(streamProvider, new ConsolidatedPackageIndex(document.Packages ?? new List<IndexDocument.Entry>()));
    }

    sealed class IndexDocument
    {
        public List<Entry>? Packages { get; set; }

        public sealed class Entry
        {
            public string PackageId { get; set; } = "";
            public string Version { get; set; } = "";
            public bool IsNupkg { get; set; }
            public List<string>? Platforms { get; set; }
        }
    }

    sealed class ConsolidatedPackageIndex : IConsolidatedPackageIndex
    {
        readonly List<IndexDocument.Entry> entries;

        public ConsolidatedPackageIndex(List<IndexDocument.Entry> entries)
        {
            this.entries = entries;
        }

        public IEnumerable<IConsolidatedPackageIndex.Package> GetAvailablePackages()
        {
            foreach (var entry in entries)
            {
                if (entry.Platforms is not { Count: > 0 })
                {
                    yield return new IConsolidatedPackageIndex.Package(entry.PackageId, entry.Version, entry.IsNupkg);
                    continue;
                }

                foreach (var platform in entry.Platforms)
                    yield return new IConsolidatedPackageIndex.Package(entry.PackageId + "." + platform, entry.Version, entry.IsNupkg);
            }
        }

        public IConsolidatedPackageIndex.Package GetPackage(string flavour)
        {
            var entry = entries.FirstOrDefault(e => string.Equals(e.PackageId, flavour, StringComparison.OrdinalIgnoreCase))
                        ?? throw new KeyNotFoundException($"The consolidated package holds no {flavour} package.");
            return new IConsolidatedPackageIndex.Package(entry.PackageId, entry.Version, entry.IsNupkg);
        }
    }

    sealed class ConsolidatedPackage : IConsolidatedPackage
    {
        readonly IConsolidatedPackageStreamProvider streamProvider;

        public ConsolidatedPackage(IConsolidatedPackageStreamProvider streamProvider, IConsolidatedPackageIndex index)
        {
            this.streamProvider = streamProvider;
            Index = index;
        }

        public IConsolidatedPackageIndex Index { get; }

        public IEnumerable<(string name, long size, Stream source)> ExtractCalamariPackage(string flavour, string packageId)
        {
            var prefix = string.IsNullOrEmpty(packageId) ? flavour + "/" : flavour + "/" + packageId + "/";
            using var stream = streamProvider.OpenStream();
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            var found = false;
            foreach (var entry in zip.Entries)
            {
                var path = entry.FullName.Replace('\\', '/');
                // Directory entries (a name ending in '/') carry no content.
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || path.EndsWith('/'))
                    continue;

                found = true;
                using var source = entry.Open();
                yield return (path.Substring(prefix.Length), entry.Length, source);
            }

            if (!found)
                throw new KeyNotFoundException($"The consolidated package holds no files for {flavour} {packageId}.");
        }
    }
}
