/*
 * Builds deferred database queries for the releases that were deployed successfully to one
 * project's environment. Both methods use an unscoped query executor and filter deployments by
 * project, environment, space and, when a channel is given, channel. They join those deployments
 * to releases by release id, then to successful deployment completions by deployment id. The first
 * method keeps the latest successful release per tenant, and the second lists every successful
 * release with the newest completion first. Results stay composable and run only when enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects.DeploymentCompletions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects
{
    public static class ReleaseSelectorQueryGenerator
    {
        /// <summary>
        /// Returns the release with the latest successful completion for each tenant in the set, or
        /// a single untenanted row when tenants is null.
        /// </summary>
        public static IQueryable<ReleaseAndTenant> GetCurrentReleaseQuery(IOctopusQueryExecutor queryExecutor, Project project, StaticDeploymentEnvironment environment, Channel channel, IReadOnlyCollection<Tenant> tenants)
        {
            // Unscoped since we are only doing list operations that can then be used to scope future queries below
            var qe = queryExecutor.WithoutScoping();

            var spaceId = project.SpaceId;

            var deployments = qe.Query<Deployment>()
                .Where(d => d.ProjectId == project.Id.ToProjectId())
                .Where(d => d.EnvironmentId == environment.Id.ToDeploymentEnvironmentId())
                .Where(d => d.SpaceId == spaceId);

            if (tenants != null)
            {
                // An empty tenant collection matches no deployments, so the query yields nothing
                // rather than falling back to untenanted rows.
                deployments = deployments.Where(d => tenants.Select(t => t.Id.ToTenantId()).Contains(d.TenantId));
            }
            else
            {
                // A null tenant collection restricts the query to untenanted deployments only.
                deployments = deployments.Where(d => d.TenantId == null);
            }

            // Without a channel, deployments from all channels compete for the latest slot.
            if (channel != null)
            {
                deployments = deployments.Where(d => d.ChannelId == channel.Id.ToChannelId());
            }

            var releases = qe.Query<Release>()
                .Where(r => r.SpaceId == spaceId);

            var releasesWithDeployment = releases
                .Join(deployments, r => r.Id, d => d.ReleaseId, (release, deployment) => new { Release = release, Deployment = deployment });

            var completedDeployments = qe.Query<DeploymentCompletion>()
                .Where(dc => dc.State == DeploymentCompletionState.Success);

            // The row number restarts for each environment, project and tenant, ordered by
            // completion time descending. For example, tenant A completions at 10:00 and 11:00 get
            // ranks 2 and 1, so only the 11:00 release survives. The projection is wrapped as a
            // subquery so the Rank filter runs on the computed number, because SQL evaluates
            // window functions after WHERE.
            var releasesWithDeploymentsAndCompletion = releasesWithDeployment
                .Join(completedDeployments, pair => pair.Deployment.Id, dc => dc.DeploymentId,
                    (pair, dc) => new { pair.Release, pair.Deployment, Completion = dc })
                .Select(x => new
                {
                    x.Release,
                    TenantId = x.Deployment.TenantId,
                    Rank = EF.Functions.RowNumber(x.Deployment.EnvironmentId,
                                                  x.Deployment.ProjectId,
                                                  x.Deployment.TenantId,
                                                  EF.Functions.OrderByDescending(x.Completion.CompletedTime))
                })
                .AsSubQuery()
                .Where(x => x.Rank == 1);

            return releasesWithDeploymentsAndCompletion.Select(x => new ReleaseAndTenant(x.Release, x.TenantId));
        }

        /// <summary>
        /// Yields one row per successful deployment, so a release deployed successfully twice
        /// appears twice. Tenant is not filtered, so deployments for every tenant and untenanted
        /// ones are included.
        /// </summary>
        public static IQueryable<Release> GetReleasesToEnvironmentByMostRecentSuccessfulDeploymentQuery(IOctopusQueryExecutor queryExecutor, Project project, StaticDeploymentEnvironment environment, Channel channel)
        {
            // Unscoped since we are only doing list operations that can then be used to scope future queries below
            var qe = queryExecutor.WithoutScoping();

            var spaceId = project.SpaceId;

            var deployments = qe.Query<Deployment>()
                .Where(d => d.ProjectId == project.Id.ToProjectId())
                .Where(d => d.EnvironmentId == environment.Id.ToDeploymentEnvironmentId())
                .Where(d => d.SpaceId == spaceId);

            if (channel != null)
            {
                deployments = deployments.Where(d => d.ChannelId == channel.Id.ToChannelId());
            }

            // Releases are not filtered by space here; the join to space-filtered deployments
            // limits them instead.
            var releases = qe.Query<Release>();
            var releasesWithDeployment = releases
                .Join(deployments, r => r.Id, d => d.ReleaseId, (r, d) => new { Release = r, Deployment = d });

            var completedDeployments = qe.Query<DeploymentCompletion>()
                .Where(dc => dc.State == DeploymentCompletionState.Success);

            // Only the final ordering is applied; there is no ranking or deduplication as in the
            // per-tenant query.
            var releasesWithDeploymentsAndCompletion = releasesWithDeployment
                .Join(completedDeployments, pair => pair.Deployment.Id, dc => dc.DeploymentId,
                      (pair, dc) => new { pair.Release, pair.Deployment, Completion = dc })
                .OrderByDescending(x => x.Completion.CompletedTime);

            return releasesWithDeploymentsAndCompletion.Select(x => x.Release);
        }

        /// <summary>
        /// TenantId carries the deployment's tenant and is null for untenanted deployments.
        /// </summary>
        public record ReleaseAndTenant(Release Release, TenantId TenantId);
    }
}
