/*
 * Fetches one package to the CalvaDor under a cross-process lock and maps the placed package to
 * each action id that asked for it. The planner builds one instance per package identifier, with
 * the action ids grouped under it. Acquire later resolves the feed for the log heading, opens a
 * log block, takes the lock, downloads, and fills the shared AcquiredPackageMap passed in by the
 * caller.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    /// <summary>
    /// Downloads one package to the CalvaDor once and records the single result against every
    /// action that needs it.
    /// </summary>
    public class AcquireServerPackageTask : IAcquisitionTask
    {
        readonly ILogWithContext log = Log.Octopus();

        readonly PackageIdentifier packageIdentifier;
        readonly string[] actionIds;
        private readonly IDeploymentPackageDownloader deploymentPackageDownloader;
        readonly IMachineWideMutex machineWideMutex;

        public AcquireServerPackageTask(PackageIdentifier packageIdentifier, string[] actionIds, IDeploymentPackageDownloader deploymentPackageDownloader, IMachineWideMutex machineWideMutex)
        {
            this.packageIdentifier = packageIdentifier;
            this.actionIds = actionIds;
            this.deploymentPackageDownloader = deploymentPackageDownloader;
            this.machineWideMutex = machineWideMutex;
        }

        public PackageIdentifier PackageIdentifier => packageIdentifier;

        public void Acquire(AcquiredPackageMap acquiredPackageMap, ITaskContext taskContext, LogContext logContext)
        {
            // The feed is looked up here only to describe the source in the log heading; the
            // download call itself takes just the identifier.
            var packageFeed = deploymentPackageDownloader.GetPackageFeedFor(packageIdentifier);
            using (log.OpenBlock($"Download package {packageIdentifier} from {packageFeed.GetDescription()}"))
            {
                // The lock name uses package id and version but not feed id, so concurrent
                // deployments of the same id and version wait on each other. Waiting honours the
                // task's cancellation token.
                using (machineWideMutex.Acquire($"CalvaDor:{packageIdentifier.PackageId}:{packageIdentifier.Version}", $"Another deployment is currently downloading package {packageIdentifier} for deployment on the CalvaDor.", taskContext.CancellationToken))
                {
                    var placedPackage = deploymentPackageDownloader.DownloadPackage(packageIdentifier);
                    // Every listed action receives the same placed package object; an empty
                    // actionIds array still downloads but records nothing.
                    foreach (var actionId in actionIds)
                    {
                        acquiredPackageMap.Set(actionId, placedPackage);
                    }
                    log.Info($"Successfully downloaded {placedPackage.PackageId} {placedPackage.Version} ({placedPackage.Size.ToFileSizeString()})");
                    log.Verbose($"Stored package in {placedPackage.FullPath}");
                    log.Finish();
                }
            }
        }

        public override string ToString()
        {
            return $"Acquire {packageIdentifier.PackageId}.{packageIdentifier.Version} on CalvaDor";
        }
    }
}
