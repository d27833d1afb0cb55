/*
 * Reads index data for a NuGet package from its embedded nuspec rather than from its file name.
 * The package is opened once through the injected file system. The hash and size are taken from
 * the raw stream, and then the same stream is rewound and read as a package archive for identity
 * and metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Packages.NuGet;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Extraction
{
    public class NupkgPackageExtractor : NuGetPackageInstaller, IPackageExtractor
    {
        private readonly IOctopusFileSystem fileSystem;

        public NupkgPackageExtractor(IOctopusFileSystem fileSystem)
            : base(fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public string[] SupportedExtensions => new[]
        {
            ".nupkg"
        };

        public IndexedPackageData GetIndexPackageData(string packageFile, ILog log)
        {
            if (!File.Exists(packageFile))
                throw new FileNotFoundException("Could not find package file '" + packageFile + "'");

            global::NuGet.Packaging.Core.PackageIdentity identity;
            Dictionary<string, string> metadata;
            string hash;
            long size;

            using (var packageStream = fileSystem.OpenFile(packageFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Hashing reads the stream to its end, so the position must go back to zero before
                // PackageArchiveReader parses it. Without the reset the archive reader would start
                // at the end of the data.
                hash = HashCalculator.Hash(packageStream);
                size = packageStream.Length;
                packageStream.Position = 0L;

                using (var reader = new PackageArchiveReader(packageStream))
                {
                    var nuspec = new NuspecReader(reader.GetNuspec());
                    identity = nuspec.GetIdentity();

                    metadata = nuspec.GetMetadata().ToDictionary(x => x.Key, x => x.Value);
                }
            }

            // Optional fields come from nuspec metadata keys and are null when the key is absent.
            // Published records the UTC time of indexing, not a date taken from the package, and
            // FileExtension is always '.nupkg'.
            return new IndexedPackageData
            {
                PackageId = identity.Id,
                Version = VersionFactory.CreateSemanticVersion(identity.Version.Version, identity.Version.ReleaseLabels, identity.Version.Metadata,
                    identity.Version.ToString()),
                Description = metadata.ContainsKey("description") ? metadata["description"] : null,
                Size = size,
                Hash = hash,
                Published = DateTimeOffset.UtcNow,
                ReleaseNotes = metadata.ContainsKey("releaseNotes") ? metadata["releaseNotes"] : null,
                Summary = metadata.ContainsKey("summary") ? metadata["summary"] : null,
                Title = metadata.ContainsKey("title") ? metadata["title"] : null,
                FileExtension = SupportedExtensions.First()
            };
        }
    }
}
