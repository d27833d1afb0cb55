/*
 * Lists every dependency an execution plan's actions need before any workers are leased. Git
 * resources are gathered first and packages second, each by its own list builder, one after the
 * other. The two lists are joined in that order.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class DependencyBuilder
{
    readonly IRequiredPackageListBuilder requiredPackageListBuilder;
    readonly IRequiredGitResourceListBuilder gitResourceListBuilder;

    public DependencyBuilder(IRequiredPackageListBuilder requiredPackageListBuilder, IRequiredGitResourceListBuilder gitResourceListBuilder)
    {
        this.requiredPackageListBuilder = requiredPackageListBuilder;
        this.gitResourceListBuilder = gitResourceListBuilder;
    }

    public async Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> GetDependencies(
        ExecutionPlan plan,
        IReadOnlyCollection<FeedDto> feeds,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Written before the builders run, so the log shows this phase even if a builder fails.
        taskLog.Info("Making a list of packages to acquire");

        var gitManifestsRequiredByActions = await gitResourceListBuilder.Build(plan, taskLog, cancellationToken);

        var packagesRequiredByActions = await requiredPackageListBuilder.Build(plan, feeds, taskLog, cancellationToken);

        // Git entries come before package entries, and each keeps its builder's order.
        return gitManifestsRequiredByActions.Concat(packagesRequiredByActions).ToList();
    }
}
