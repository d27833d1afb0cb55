/*
 * Base for extractors that identify a package from its file name. Subclasses supply the extension
 * list and the two Install overloads. GetIndexPackageData calls the virtual GetMetadata, which
 * strips the longest supported extension and parses the rest into an ID and version. Extracting
 * subclasses call ProcessEvent for each archive entry to count files and warn about deployment
 * scripts in subfolders.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Extraction
{
    public abstract class SimplePackageExtractor : IPackageExtractor
    {
        protected readonly IOctopusFileSystem FileSystem;

        protected SimplePackageExtractor(IOctopusFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        public abstract string[] SupportedExtensions { get; }

        public abstract Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken);

        public abstract Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken);

        /// <summary>
        /// Get the metadata for a package.
        /// </summary>
        /// <param name="packageFile">Package file to get metadata for</param>
        /// <param name="log">The log for this operation</param>
        /// <returns>The package metadata</returns>
        protected virtual StoredPackage GetMetadata(string packageFile, ILog log)
        {
            // Example: 'Acme.Web.1.2.3.tar.gz' matches '.tar.gz', and 'Acme.Web.1.2.3' is handed
            // to TryParsePackageIdAndVersion. A name with no supported extension is rejected
            // before parsing, and one that parses to no value throws
            // IndeterminatePackageVersionException. The log is passed on only if it is an
            // ITaskLog; otherwise the 'as' cast gives null.
            var filename = Path.GetFileName(packageFile);
            var extension = GetMatchingExtension(filename);
            if (string.IsNullOrEmpty(extension))
                throw new InvalidPackageExtensionException(packageFile);
            var packageIdAndVersion = PackageIdentity.TryParsePackageIdAndVersion(filename.Substring(0, filename.Length - extension.Length));
            if (packageIdAndVersion.HasValue)
            {
                return StoredPackage.Create(
                    packageIdAndVersion.Value.Item1,
                    VersionFactory.CreateSemanticVersion(packageIdAndVersion.Value.Item2.OriginalString, false),
                    packageFile,
                    extension,
                    log as ITaskLog);
            }

            throw new IndeterminatePackageVersionException(packageFile);
        }

        /// <summary>
        /// Ties in length keep the subclass's order because OrderByDescending is stable. The match
        /// ignores case, and the result is null when nothing matches.
        /// </summary>
        protected string? GetMatchingExtension(string packageFile)
        {
            // we need to return the longest matching extension. ie for "Foo.tar.gz" return ".tar.gz" and not ".gz"
            return SupportedExtensions
                .OrderByDescending(ext => ext.Length)
                .FirstOrDefault(ext => packageFile.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only fields known from the file name are filled. Title repeats the package ID, Published
        /// is the local time of indexing, and Description, ReleaseNotes and Summary stay null.
        /// </summary>
        public virtual IndexedPackageData GetIndexPackageData(string packageFile, ILog log)
        {
            var storedPackage = GetMetadata(packageFile, log);

            return new IndexedPackageData
            {
                PackageId = storedPackage.PackageId,
                Version = storedPackage.Version,
                Size = storedPackage.Size,
                Hash = storedPackage.Hash,
                Published = DateTimeOffset.Now,
                Title = storedPackage.PackageId,
                FileExtension = storedPackage.FileExtension
            };
        }

        /// <summary>
        /// Directory entries are neither counted nor checked, so the totals cover files only; the
        /// caller's counter is advanced through the ref parameter.
        /// </summary>
        protected void ProcessEvent(ref int filesExtracted, string path, bool isDirectory, bool suppressNestedScriptWarning, ILog log)
        {
            if (isDirectory)
                return;

            filesExtracted++;
            if (!suppressNestedScriptWarning) WarnIfScriptInSubFolder(path, log);
        }

        private void WarnIfScriptInSubFolder(string path, ILog log)
        {
            var fileName = Path.GetFileName(path);

            if (string.Equals(fileName, "Deploy.ps1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileName, "PreDeploy.ps1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileName, "PostDeploy.ps1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileName, "DeployFailed.ps1", StringComparison.OrdinalIgnoreCase))
            {
                // A non-blank directory part means the script sits below the package root.
                // 'scripts/Deploy.ps1' warns, while 'Deploy.ps1' gives an empty directory and no
                // warning.
                var directoryName = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directoryName))
                {
                    log.Warn("The script file \"" + path +
                             "\" contained within the package will not be executed because it is contained within a child folder. As of Octopus Deploy 2.4, scripts in sub folders will not be executed.");
                }
            }
        }
    }
}
