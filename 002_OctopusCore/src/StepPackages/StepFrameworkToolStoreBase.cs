/*
 * Loads the migration and validation tool scripts from tool packages. A subclass supplies the zip
 * path for a package id, and the base opens that zip and returns the text of its index.js entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.StepPackages
{
    public abstract class StepFrameworkToolStoreBase : IStepFrameworkToolStore
    {
        protected abstract Task<string?> GetToolPackagePath(string packageId, CancellationToken cancellationToken);

        public async Task<string> GetMigrator(CancellationToken cancellationToken)
        {
            return await GetToolScript("Octopus.step-migration", "index.js", cancellationToken);
        }

        public async Task<string> GetValidator(CancellationToken cancellationToken)
        {
            return await GetToolScript("Octopus.step-validation", "index.js", cancellationToken);
        }

        /// <summary>
        /// Throws InvalidOperationException when no path is given, the file does not exist, or the
        /// entry is missing, instead of returning null.
        /// </summary>
        async Task<string> GetToolScript(string packageId, string pathName, CancellationToken cancellationToken)
        {
            var packagePath = await GetToolPackagePath(packageId, cancellationToken);
            if (packagePath == null || !File.Exists(packagePath))
                throw new InvalidOperationException("Could not find " + packageId + " tool");

            await using var file = await ZipFile.OpenReadAsync(packagePath, cancellationToken);
            // The entry name must match exactly, so only an index.js at the zip's root is found;
            // one in a subfolder is not.
            var packageFile = file.Entries.FirstOrDefault(path => path.FullName == pathName);
            if (packageFile == null)
                throw new InvalidOperationException($"Could not find file {pathName} in {packageId} tool");

            await using var stream = await packageFile.OpenAsync(cancellationToken);
            // The text is decoded as UTF-8 unless the stream starts with a byte order mark for
            // another encoding.
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync(cancellationToken);
        }
    }
}
