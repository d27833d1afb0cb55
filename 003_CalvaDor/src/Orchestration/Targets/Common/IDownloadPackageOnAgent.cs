/*
 * Has the agent download a package itself from a feed provider under a cache policy, returning an
 * IVersionedPackage. It takes an IPackageAcquisitionService rather than execution handlers.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IDownloadPackageOnAgent
{
    Task<IVersionedPackage> Execute(PackageIdentity packageIdentity,
        IPackageFeedProvider packageFeedProvider,
        PackageCachePolicy packageCachePolicy,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
