using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.StepPackages;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    /// <summary>
    /// Resolves tool packages from the packages bundled in the program directory.
    /// </summary>
    internal class StepFrameworkToolStore : StepFrameworkToolStoreBase
    {
        private readonly ProgramDirectoryBundledPackageSourceBase source;
        public StepFrameworkToolStore(ProgramDirectoryBundledPackageSourceBase source)
        {
            this.source = source;
        }

        protected override async Task<string?> GetToolPackagePath(string packageId, CancellationToken cancellationToken)
        {
            // This CompletedTask call is required to keep the compiler happy.
            // Returning source.GetPackage(packageId)?.FilePath directly causes the compiler to complain
            // that the method has no await statement.
            await Task.CompletedTask;

            // Null when the bundled source has no package with this id.
            return source.GetPackage(packageId)?.FilePath;
        }
    }
}
