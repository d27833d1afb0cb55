/*
 * Extracts a NuGet package's files straight into a given directory and returns how many files were
 * extracted. The path overload opens the file and hands the stream to the stream overload,
 * disposing it once extraction completes. The nested resolver maps every package identity to the
 * supplied root, so files land directly in the directory and not in an id/version subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Common;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Signing;
using Octopus.Core.Packages.Extraction;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Packages.NuGet
{
    public class NuGetPackageInstaller: IPackageInstaller
    {
        readonly IOctopusFileSystem fileSystem;

        public NuGetPackageInstaller(IOctopusFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public async Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            // FileShare.Read lets other readers keep the package open while it is extracted.
            await using var packageStream = fileSystem.OpenFile(packageFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            return await Install(packageStream, directory, log, suppressNestedScriptWarning, cancellationToken);
        }

        public async Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            var resolver = new SuppliedDirectoryPackagePathResolver(directory);
            // Files mode saves only the package contents, XML docs are skipped and satellite files
            // are not copied, and the null logger discards NuGet's own log output.
            var extractionContext = new PackageExtractionContext(PackageSaveMode.Files, XmlDocFileSaveMode.None, null, NullLogger.Instance)
            {
                CopySatelliteFiles = false
            };
            var result = await PackageExtractor.ExtractPackageAsync(null, packageStream, resolver, extractionContext, cancellationToken);
            // The extractor returns the written file paths, so the result is their count.
            return result.Count();
        }

        class SuppliedDirectoryPackagePathResolver: PackagePathResolver
        {
            public SuppliedDirectoryPackagePathResolver(string packageDirectory)
                : base(packageDirectory, false)
            {
            }

            /// <summary>
            /// The identity is ignored, so every package resolves to the same root directory.
            /// </summary>
            public override string GetInstallPath(global::NuGet.Packaging.Core.PackageIdentity packageIdentity)
            {
                return Root;
            }
        }
    }
}
