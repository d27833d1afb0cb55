/*
 * Removes stored manifest variable snapshots from finished deployments that no longer show on any
 * dashboard. Execute first gets the candidate deployment ids in one unit of work. It then
 * processes each id in its own unit of work: it deletes the DeploymentVariables row and clears the
 * deployment's ManifestVariableSetId. The Autofac module registers a new cleaner per dependency.
 */
using Autofac;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Projects.DeploymentManifestCleaner;

public class DeploymentManifestCleaner : IDeploymentManifestCleaner
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IDashboard dashboard;
    readonly Lazy<ISpecificSpacePartition> spacePartition;

    public DeploymentManifestCleaner(IUnitOfWorkExecutor unitOfWorkExecutor,
        IDashboard dashboard,
        Lazy<ISpecificSpacePartition> spacePartition)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.dashboard = dashboard;
        this.spacePartition = spacePartition;
    }

    public async Task Execute(ITaskLog taskLog, CancellationToken cancellationToken)
    {
        taskLog.Info("Applying retention policies to deployment manifests that are no longer needed.");

        // Candidate ids are read once, before any deletion. Later changes to those deployments are
        // handled by the null checks in the loop.
        var ids = await GetIdsForDeploymentsThatHaveCompletedAndHaveVariableSnapshotsButAreNotOnTheDashboard(cancellationToken);

        foreach (var retiredDeploymentId in ids)
        {
            // Each deployment gets a separate unit of work, so its delete and update are handled
            // apart from every other deployment.
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor>(async (queryExecutor, ct) =>
            {
                var retiredDeployment = await queryExecutor.LoadAsync<Deployment, DeploymentId>(retiredDeploymentId, ct);
                // Skips deployments that were deleted or already cleared after the id query ran.
                if (retiredDeployment == null || retiredDeployment.ManifestVariableSetId == null)
                    return;

                // The variable set is deleted first. The reference is then cleared on the
                // deployment so it does not point at a removed set.
                await queryExecutor.DeleteAsync<DeploymentVariables, VariableSetIdentifier>(
                    new VariableSetDatabaseId(retiredDeployment.ManifestVariableSetId), ct);
                retiredDeployment.ManifestVariableSetId = null;
                queryExecutor.Update(retiredDeployment);
            }, cancellationToken);
        }
    }

    async Task<IEnumerable<DeploymentId>>
        GetIdsForDeploymentsThatHaveCompletedAndHaveVariableSnapshotsButAreNotOnTheDashboard(
            CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IEnumerable<DeploymentId>>(
            async (queryExecutor, ct) =>
            {
                // Finds deployments in the current space that own a VariableSet row and whose
                // ServerTask State is in TaskStates.Completed. The space id comes from the lazily
                // resolved partition, and the states are passed as strings.
                var ids = await queryExecutor.DbContext.Database.SqlQueryRawAsync<string>(
                    @"SELECT d.Id
FROM (SELECT * FROM VariableSet WHERE SpaceId = @spaceId) AS vs
	INNER HASH JOIN (SELECT * FROM Deployment WHERE SpaceId = @spaceId) AS d
		ON vs.OwnerId = d.Id
	INNER HASH JOIN (SELECT * FROM ServerTask WHERE SpaceId = @spaceId AND State IN @completedTaskStates) AS st
		ON d.TaskId = st.Id",
                    ct,
                    new CommandParameterValues
                    {
                        { "spaceId", spacePartition.Value.GetSpaceId<Deployment>() },
                        {
                            "completedTaskStates",
                            TaskStates.Completed.Select(x => x.ToString()).ToList()
                        },
                    }).ToArrayAsync(ct);

                // No project filter and previous successful deployments included, so anything
                // visible on any dashboard is kept.
                var dashboardItemIds =
                    dashboard.Get(includePreviousSuccessful: true).UnrestrictedItems.Select(d => d.Id)
                        .ToReferenceCollection();

                // Set difference with the dashboard ids. For example, if the query returns D-1,
                // D-2 and D-3 and the dashboard shows D-2, only D-1 and D-3 are cleaned.
                // Duplicates are also dropped.
                return ids.Select(s => s.ToDeploymentId()).Except(dashboardItemIds);
            }, cancellationToken);
    }
}

/// <summary>
/// A new cleaner is created for each dependency that asks for one, either as itself or as
/// IDeploymentManifestCleaner.
/// </summary>
public class DeploymentManifestCleanerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<DeploymentManifestCleaner>()
            .AsSelf()
            .As<IDeploymentManifestCleaner>()
            .InstancePerDependency();
    }
}
