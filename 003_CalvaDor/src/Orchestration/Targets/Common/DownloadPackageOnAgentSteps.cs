/*
 * Implements the steps that DownloadPackageOnAgent runs in order. When the package's feed
 * implements IPackageFeedWithContributedVariables, the provider's extra variables become
 * VariableDeclarations that keep each value's sensitivity flag, and they are attached to the
 * acquisition service before the download. A feed that cannot deliver to an agent raises
 * NotSupportedException. Otherwise the staging downloader fetches the package under a new log
 * block, which GetVersionPackage later fills with the result and finishes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace CalvaDor.Orchestration.Targets.Common;

public class DownloadPackageOnAgentSteps(ITaskLogFactory taskLogFactory, IStagingPackageDownloader stagingPackageDownloader)
    : IDownloadPackageOnAgentSteps
{
    public async Task<IPackageFeed> GetPackageFeed(PackageIdentity packageIdentity, IPackageFeedProvider packageFeedProvider, IPackageAcquisitionService execs, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // Nothing is awaited here; the line only satisfies the async signature, and the feed
        // lookup itself runs synchronously.
        await Task.CompletedTask;
        return packageFeedProvider.GetPackageFeedFor(packageIdentity);
    }

    public async Task<IEnumerable<VariableDeclaration>> GetAdditionalVariables(PackageIdentity packageIdentity, IPackageFeedProvider packageFeedProvider, ITaskLog taskLog, IPackageFeed packageFeed, CancellationToken cancellationToken)
    {
        if (packageFeed is IPackageFeedWithContributedVariables)
            return (await packageFeedProvider.AdditionalVariables(packageIdentity, taskLog, cancellationToken)).Select(v => new VariableDeclaration(v.Key, v.Value, v.Value.IsSensitive));
        // Other feeds get an empty list rather than null, so callers can enumerate the result
        // without a check.
        return new List<VariableDeclaration>();
    }

    public async Task<(DownloadedPackageActionResult, ITaskLog)> GetDownloadedPackageActionResult(PackageIdentity packageIdentity, 
        PackageCachePolicy packageCachePolicy, 
        IPackageAcquisitionService execs, 
        ITaskLog taskLog, 
        IPackageFeed packageFeed, 
        IEnumerable<VariableDeclaration> additionalVariables, 
        CancellationToken cancellationToken)
    {
        // This repeats the type test from GetAdditionalVariables, so feeds without contributed
        // variables leave execs untouched even though an empty list is passed in.
        if (packageFeed is IPackageFeedWithContributedVariables)
            execs.WithVariables(additionalVariables);

        var logBlock = taskLogFactory.CreateBlock(taskLog, "Download package {0} directly from {1}",
            packageIdentity, packageFeed.GetDescription());
        // Feeds that cannot deliver straight to an agent stop here, before any transfer is
        // attempted.
        if (!packageFeed.SupportsDownloadOnAgent)
            throw new System.NotSupportedException($"The {packageFeed.GetDescription()} does not support downloading packages directly on the agent.");
        var downloadedPackageActionResult = await stagingPackageDownloader.DownloadPackage(packageIdentity, packageCachePolicy, execs, packageFeed, logBlock, cancellationToken);
        return (downloadedPackageActionResult, logBlock);
    }

    public IVersionedPackage GetVersionPackage(PackageIdentity packageIdentity, IPackageFeed packageFeed, ITaskLog logBlock,
        DownloadedPackageActionResult downloadedPackageActionResult)
    {
        // Size is stored as the human-readable string from ToFileSizeString, not as a byte count,
        // and the path points to the location on the remote machine where the staging downloader
        // put the file.
        var package = new StagedPackage(packageIdentity.Id, packageIdentity.Version,
            downloadedPackageActionResult.FullPathOnRemoteMachine, downloadedPackageActionResult.Hash, downloadedPackageActionResult.Size.ToFileSizeString());

        // The hash and remote path go only to the verbose log, while the info line keeps just the
        // id, version, size and feed.
        logBlock.Verbose($"Successfully staged {packageIdentity.Id} version {packageIdentity.Version} ({package.Size}) " +
                         $"with SHA1 {package.Hash} directly from {packageFeed.GetDescription()} to '{package.FullPathOnRemoteMachine}'.");
        logBlock.Info($"Staged {packageIdentity.Id} version {packageIdentity.Version} ({package.Size}) " +
                      $"from {packageFeed.GetDescription()}.");
        // This closes the block opened in GetDownloadedPackageActionResult, so this step has to
        // run after that one.
        taskLogFactory.Finish(logBlock);

        return package;
    }
}
