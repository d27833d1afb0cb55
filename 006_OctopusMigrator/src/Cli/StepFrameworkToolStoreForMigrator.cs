/*
 * Locates step framework tool packages as .nupkg files beside the migrator's own assembly.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.StepPackages;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Cli
{
    class StepFrameworkToolStoreForMigrator : StepFrameworkToolStoreBase
    {
        readonly string packagesPath;

        public StepFrameworkToolStoreForMigrator()
        {
            // Fails at construction if the assembly path has no parent directory, since every
            // package path is built from it.
            packagesPath = Path.GetDirectoryName(GetType().Assembly.FullLocalPath()) ?? throw new InvalidOperationException("Can't retrieve current assembly path");
        }

        protected override async Task<string> GetToolPackagePath(string packageId, CancellationToken cancellationToken)
        {
            // Only builds the path and does not check that the file exists; package id foo gives
            // <assembly directory>/foo.nupkg.
            return await Task.FromResult(Path.Combine(packagesPath, packageId + ".nupkg"));
        }
    }
}
