/*
 * Splits the on-agent download into steps whose types chain together. GetPackageFeed yields the
 * IPackageFeed that every later call takes. GetAdditionalVariables yields variables for
 * GetDownloadedPackageActionResult, and that call's result feeds GetVersionPackage.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Octopus.Variables;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IDownloadPackageOnAgentSteps
{
    Task<IPackageFeed> GetPackageFeed(PackageIdentity packageIdentity,
    IPackageFeedProvider packageFeedProvider,
    IPackageAcquisitionService execs,
    ITaskLog taskLog,
    CancellationToken cancellationToken);

    /// <summary>
    /// Only this step and GetPackageFeed take the feed provider; the later steps work from the
    /// IPackageFeed it produced.
    /// </summary>
    Task<IEnumerable<VariableDeclaration>> GetAdditionalVariables(
        PackageIdentity packageIdentity,
        IPackageFeedProvider packageFeedProvider,
        ITaskLog taskLog,
        IPackageFeed packageFeed,
        CancellationToken cancellationToken);


    /// <summary>
    /// Returns the action result paired with an ITaskLog, whose type fits the logBlock parameter of
    /// GetVersionPackage.
    /// </summary>
    Task<(DownloadedPackageActionResult, ITaskLog)> GetDownloadedPackageActionResult(PackageIdentity packageIdentity,
        PackageCachePolicy packageCachePolicy,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        IPackageFeed packageFeed,
        IEnumerable<VariableDeclaration> additionalVariables,
        CancellationToken cancellationToken);


    /// <summary>
    /// Synchronous last step that builds the IVersionedPackage from the feed and the download
    /// result.
    /// </summary>
    IVersionedPackage GetVersionPackage(PackageIdentity packageIdentity,
        IPackageFeed packageFeed,
        ITaskLog logBlock,
        DownloadedPackageActionResult downloadedPackageActionResult);
}
