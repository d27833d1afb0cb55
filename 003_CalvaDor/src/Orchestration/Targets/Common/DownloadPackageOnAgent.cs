/*
 * Has the agent fetch a package straight from its feed instead of receiving it from the server, by
 * running four steps in a fixed order: resolve the feed, gather any variables the feed
 * contributes, download, then build the staged package result.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public class DownloadPackageOnAgent(IDownloadPackageOnAgentSteps downloadPackageOnAgentSteps) : IDownloadPackageOnAgent
{
    public async Task<IVersionedPackage> Execute(
        PackageIdentity packageIdentity,
        IPackageFeedProvider packageFeedProvider,
        PackageCachePolicy packageCachePolicy,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Each step depends on the one before it: the feed chosen here decides whether extra
        // variables exist and whether an agent download is allowed at all.
        var packageFeed = await downloadPackageOnAgentSteps.GetPackageFeed(packageIdentity, packageFeedProvider, execs, taskLog, cancellationToken);

        var additionalVariables = await downloadPackageOnAgentSteps.GetAdditionalVariables(packageIdentity,
            packageFeedProvider, taskLog, packageFeed, cancellationToken);

        // The log block opened during the download is returned alongside the result so the last
        // step can write its summary into that block and close it.
        var (downloadedPackageActionResult, logBlock) = await downloadPackageOnAgentSteps.GetDownloadedPackageActionResult(
            packageIdentity,
            packageCachePolicy, execs,
            taskLog,
            packageFeed,
            additionalVariables, cancellationToken);

        return downloadPackageOnAgentSteps.GetVersionPackage(packageIdentity, packageFeed, logBlock, downloadedPackageActionResult);
    }
}
