/*
 * Decides whether a child deployment should go ahead under its deployment condition. An
 * unconditional request returns without touching the database. Otherwise, inside a unit of work,
 * it loads the single most relevant deployment of the project to that environment and tenant and
 * compares that deployment's release version with the requested one. The result is one of three
 * outcomes: deploy, skip with a readable reason, or report that the same external task is already
 * queued, executing or done.
 */
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested
{
    public class ShouldWeDeployChecker : IShouldWeDeployChecker
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ShouldWeDeployChecker(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<DeployCheckResult> CheckIfWeShouldDeploy(
            DeployRelease.DeploymentCondition condition, string version, Project project,
            DeploymentEnvironmentId environmentId, TenantId tenantId, ExternalServerTaskId externalId, CancellationToken cancellationToken)
        {
            // An unconditional request needs no lookup, so no unit of work is opened.
            if (condition.IsAlways) return DeployCheckResult.Yes;

            return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                var activeDeployment = await ActiveDeploymentInfo.GetActiveDeployment(queryExecutor, project, environmentId, tenantId, ct);
                // With no queued, executing or successful deployment in this project, environment
                // and tenant scope, there is nothing to compare against.
                if (activeDeployment == null) return DeployCheckResult.Yes;

                if (condition.IsIfNotCurrentVersion)
                {
                    // This is an ordinal string comparison, so "1.0" and "1.0.0" count as
                    // different versions and the deployment goes ahead.
                    if (activeDeployment.Version != version)
                        return DeployCheckResult.Yes;

                    // A matching external id means this same request already produced the active
                    // deployment, so its task and deployment ids are returned instead of a
                    // refusal.
                    return activeDeployment.ExternalId == externalId
                        ? DeployCheckResult.AlreadyInProgress(activeDeployment.ServerTaskId, activeDeployment.DeploymentId)
                        : DeployCheckResult.No($"The project {project.Name} will not be deployed because the requested release version ({version}) is currently deployed to or queued for this environment.");
                }

                if (condition.IsIfNewer)
                {
                    // If either version cannot be parsed, the check allows the deployment instead
                    // of blocking it.
                    var currentDeployment = VersionFactory.TryCreateOctopusVersion(activeDeployment.Version);
                    if (currentDeployment is null)
                        return DeployCheckResult.Yes;

                    var nextDeployment = VersionFactory.TryCreateOctopusVersion(version);
                    if (nextDeployment is null)
                        return DeployCheckResult.Yes;

                    // The requested version must be strictly higher. Requested 2.1.0 against
                    // active 2.0.5 deploys, while 2.1.0 against 2.1.0 is refused.
                    if (nextDeployment.CompareTo(currentDeployment) > 0)
                        return DeployCheckResult.Yes;

                    return DeployCheckResult.No($"The project {project.Name} will not be deployed because the requested release version ({nextDeployment}) is not higher than the currently deployed or queued version ({currentDeployment}).");
                }

                // Any other condition allows the deployment.
                return DeployCheckResult.Yes;
            }, cancellationToken, "CheckIfWeShouldDeploy");
        }

        sealed record ActiveDeploymentInfo(
            ExternalServerTaskId ExternalId,
            ServerTaskId ServerTaskId,
            DeploymentId DeploymentId,
            string Version)
        {
            public static async Task<ActiveDeploymentInfo?> GetActiveDeployment(
                IOctopusQueryExecutor queryExecutor,
                Project project, DeploymentEnvironmentId environmentId, TenantId? tenantId,
                CancellationToken cancellationToken)
            {
                // In SQL, "= NULL" never matches, so an untenanted lookup needs IS NULL to find
                // untenanted deployments.
                var tenantIdFilter = tenantId == null ? "IS NULL" : "= @TenantId";

                // Tasks in other states, such as failed ones, are ignored. The ordering prefers
                // Queued over Executing over Success, then the latest completed time, then the
                // latest queue time. For example, a queued deployment wins over a newer successful
                // one. Every subquery is limited to the project's space.
                var activeDeployment = $@"SELECT TOP 1 r.Version, t.ExternalId, t.Id, d.Id
FROM   (SELECT * FROM Deployment WHERE SpaceId = @SpaceId AND ProjectId = @ProjectId AND EnvironmentId = @EnvironmentId AND TenantId {tenantIdFilter}) AS d
        INNER JOIN (SELECT * FROM ServerTask WHERE SpaceId = @SpaceId AND State IN ('Success', 'Queued', 'Executing')) AS t
                ON t.Id = d.TaskId
        INNER JOIN (SELECT * FROM Release WHERE SpaceId = @SpaceId) AS r
				ON r.Id = d.ReleaseId
ORDER BY
	CASE t.State
		WHEN 'Queued' THEN 1
		WHEN 'Executing' THEN 2
		WHEN 'Success' THEN 3
	END, t.CompletedTime DESC, t.QueueTime DESC";

                // The reader is disposed asynchronously when this method returns, so the row must
                // be read before then.
                await using var reader = await queryExecutor.DbContext.Database.ExecuteReaderAsync(activeDeployment, cancellationToken, new CommandParameterValues()
                {
                    { "EnvironmentId", environmentId.Value },
                    { "ProjectId", project.Id },
                    { "TenantId", tenantId },
                    { "SpaceId", project.SpaceId }
                });
                return await GetActiveDeploymentFromReader(reader, cancellationToken);
            }

            static async Task<ActiveDeploymentInfo?> GetActiveDeploymentFromReader(DbDataReader reader, CancellationToken cancellationToken)
            {
                // TOP 1 yields at most one row, and no row means null.
                if (await reader.ReadAsync(cancellationToken))
                {
                    var version = await reader.GetFieldValueAsync<string>(0, cancellationToken);
                    // The external id column can be NULL, and that NULL is carried into the record
                    // as a null id. Column indexes follow the SELECT order: version, external id,
                    // task id, deployment id.
                    Guid? externalId = await reader.IsDBNullAsync(1, cancellationToken) ? null : await reader.GetFieldValueAsync<Guid>(1, cancellationToken);
                    var serverTaskId = (await reader.GetFieldValueAsync<string>(2, cancellationToken)).ToServerTaskId();
                    var deploymentId = (await reader.GetFieldValueAsync<string>(3, cancellationToken)).ToDeploymentId();

                    return new ActiveDeploymentInfo(externalId.HasValue ? externalId.Value.ToExternalServerTaskId() : null, serverTaskId, deploymentId, version);
                }

                return null;
            }
        }
    }

    public sealed record DeployCheckResult(bool ShouldDeploy, InProgressDeploymentInfo? InProgressDeployment = null, string? Reason = null)
    {
        /// <summary>
        /// After a caller checks that InProgress is true, the compiler treats InProgressDeployment
        /// as non-null.
        /// </summary>
        [MemberNotNullWhen(true, nameof(InProgressDeployment))]
        public bool InProgress => InProgressDeployment != null;

        public static DeployCheckResult Yes => new(true);

        /// <summary>
        /// ShouldDeploy is false here, but no reason is set, because the existing deployment stands
        /// in for the new one.
        /// </summary>
        public static DeployCheckResult AlreadyInProgress(ServerTaskId serverTaskId, DeploymentId deploymentId) =>
            new(false, new InProgressDeploymentInfo(serverTaskId, deploymentId));

        /// <summary>
        /// The reason is set and InProgressDeployment stays null, so InProgress is false.
        /// </summary>
        public static DeployCheckResult No(string reason) => new(false, Reason: reason);
    }

    public sealed record InProgressDeploymentInfo(ServerTaskId ServerTaskId, DeploymentId DeploymentId);
}
