/*
 * Gathers the bundled Calamari (scripting) and tool package versions from the bundled package
 * store into one AvailablePackages value. The two store reads run inside a timed, logged
 * operation.
 */
using Octopus.Core.Infrastructure.Logging;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Serilog;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class AvailablePackageRepository : IAvailablePackageRepository
    {
        private readonly IBundledPackageStore bundledPackageStore;
        private readonly ILogger logger;

        public AvailablePackageRepository(IBundledPackageStore bundledPackageStore, ILogger logger)
        {
            this.bundledPackageStore = bundledPackageStore;
            this.logger = logger;
        }

        /// <summary>
        /// Gets all available packages and their versions including tool packages and scripting packages.
        /// </summary>
        /// <returns>Returns the available scripting package and tool package versions.</returns>
        public AvailablePackages GetAvailablePackages()
        {
            // The operation is disposed on every exit, but Complete is reached only when both
            // store reads and the construction succeed; an exception skips it and propagates to
            // the caller.
            using (var operation = logger.BeginTimedOperation("Get available packages"))
            {
                // Returned as the scripting package versions of the result, paired with the tool
                // package versions below.
                var scriptingPackageVersions = bundledPackageStore.GetCalamariPackageVersions();
                var toolPackageVersions = bundledPackageStore.GetToolPackageVersions();
                var availablePackages = new AvailablePackages(scriptingPackageVersions, toolPackageVersions);
                operation.Complete();
                return availablePackages;
            }
        }
    }
}
