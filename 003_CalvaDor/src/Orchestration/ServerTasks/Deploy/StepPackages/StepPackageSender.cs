/*
 * Builds the package that a target receives for a step package. It looks the package up in the
 * registry, opens it as a zip and picks a fixed set of root-level files. It then caches a repacked
 * archive keyed by id, version and compression. Zip requests get a zip that includes a generated
 * nuspec, and every other compression type gets a tar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Octopus.Core.Packages.PackageConversion.Archives;
using Octopus.Core.StepPackages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public record StepPackageSenderResult(bool Success, Stream? PackageStream);

public class StepPackageSender(IBundledPackageStoreCache packageStoreCache, IStepPackageRegistry stepPackageRegistry) : IStepPackageSender
{
    /// <summary>
    /// Matched against entry FullName ignoring case, so only root-level files count; a missing file
    /// is simply left out without any error.
    /// </summary>
    static readonly IReadOnlyList<string> FilesThatMustBeIncludedInPackagesToSendToTargets =
    [
        "executor.js",
        "inputs.json",
        "metadata.json"
    ];

    /// <summary>
    /// Included only when present and non-empty.
    /// </summary>
    static readonly IReadOnlyList<string> FilesToOptionallyIncludeInPackagesToSendToTargets =
    [
        "validation.js",
        "validation.js.map",
        "executor.js.map",
        "discovery.js",
        "discovery.js.map",
    ];

    public bool TryGetPackageStreamToSendToTarget(
        IDeploymentPackageVersion deploymentPackageVersion,
        CompressionType compressionType,
        ITaskLog taskLog,
        out Stream? stream)
    {
        Stream FormatNugetStream(StepPackageIdentifier package, CompressionType targetCompressionType, IEnumerable<ZipArchiveEntry> entries, ITaskLog h)
        {
            var nuspec = NuspecFormatter.GetNuspec(package);

            // Only Zip gets a nuspec; every other compression type falls through to the tar
            // branch.
            if (targetCompressionType == CompressionType.Zip)
            {
                return packageStoreCache.GetOrCreate(package.Id, package.Version.ToString(), CompressionType.Zip, destStream =>
                {
                    using var archive = new ZipArchive(destStream, ZipArchiveMode.Create);

                    // The nuspec is named after the package id, encoded as UTF-8 and written
                    // first.
                    AddEntry(archive, package.Id + ".nuspec", new MemoryStream(Encoding.UTF8.GetBytes(nuspec)));

                    foreach (var entry in entries)
                    {
                        using var entryStream = entry.Open();
                        // Entries are stored by Name, which drops any folder path.
                        AddEntry(archive, entry.Name, entryStream);
                    }
                }, h);
            }

            // The tar is cached under CompressionType.None whatever type was requested, and this
            // code adds no nuspec to it.
            return packageStoreCache.GetOrCreate(package.Id, package.Version.ToString(), CompressionType.None, destStream => ZipTools.CreateTarArchiveFromEntries(entries, destStream), h);
        }

        // A null result means nothing matched, and the method then reports failure with a null
        // stream.
        var stepPackageIdentifier = stepPackageRegistry.GetSpecificVersionOrLatest(deploymentPackageVersion.PackageId, deploymentPackageVersion.Version);

        if (stepPackageIdentifier is not null)
        {
            // Blocks on the async registry call, and no cancellation is possible here.
            var fileStream = stepPackageRegistry.GetStream(stepPackageIdentifier, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            using var zip = new ZipArchive(fileStream, ZipArchiveMode.Read);

            // IntersectBy keeps the first entry for each matching name, so duplicate names in the
            // zip yield one file.
            var stepSpecificEntries = zip.Entries
                .IntersectBy(FilesThatMustBeIncludedInPackagesToSendToTargets, entry => entry.FullName, StringComparer.OrdinalIgnoreCase);

            // Empty optional files are dropped before matching, while required ones are kept even
            // when empty.
            var optionalEntries = zip.Entries
                .Where(entry => entry.Length > 0)
                .IntersectBy(FilesToOptionallyIncludeInPackagesToSendToTargets, entry => entry.FullName, StringComparer.OrdinalIgnoreCase);

            stream = FormatNugetStream(stepPackageIdentifier, compressionType, stepSpecificEntries.Concat(optionalEntries), taskLog);
            return true;
        }

        stream = null;
        return false;
    }

    void AddEntry(ZipArchive archive, string name, Stream content)
    {
        using var zipEntry = archive.CreateEntry(name, CompressionLevel.Fastest).Open();
        content.CopyTo(zipEntry);
    }
}
