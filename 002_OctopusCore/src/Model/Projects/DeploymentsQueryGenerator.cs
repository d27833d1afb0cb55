using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Projects.DeploymentCompletions;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util.Expressions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects;

public static class DeploymentsQueryGenerator
{
    //
    // Here is an explanation of how the database query works:
    //
    /*
     SELECT Id, ProjectId, EnvironmentId, TenantId, Name, ReleaseId
     FROM
     (
         -- For each successful deployment you assign a rank
         SELECT
             Id,
             ProjectId,
             EnvironmentId,
             TenantId,
             Name,
             ReleaseId,
             CompletedTime,
             State,
             -- The RowNumber function lets us number each row by the specified partition & order by criteria
             RowNumber() OVER (PARTITION BY EnvironmentId, TenantId, ProjectId ORDER BY CompletedTime DESC) AS Rank
         FROM
         (
             -- All successful deployments joined to deployment completions
             SELECT d.Id,
                    d.ProjectId,
                    d.EnvironmentId,
                    d.TenantId,
                    d.Name,
                    d.ReleaseId,
                    p.CompletedTime,
                    p.State
             FROM dbo.Deployment d JOIN dbo.DeploymentCompletion p ON d.Id = p.DeploymentId
             AND p.State = 'Success'
         )
     )
     -- Include the most latest successful deployments: ranking of results per
     -- (project, environment, tenant) is based on the CompletedTime
     -- Select the latest (most recent) deployment per
     -- (project, environment, tenant)
     WHERE
         Rank = 1
     */
    public static IQueryable<PartialDeployment> GetLatestSuccessfulQuery(IOctopusQueryExecutor queryExecutor, string[] projectIds)
    {
        var completions = queryExecutor
            .WithoutScoping(@"We can turn off scoping for deployment completions because the only scoping they have is by space,
and since we're joining them with their associated deployment and no deployment completion should
ever exist in a different space to its associated deployment, scoping serves no purpose here.")
            .Query<DeploymentCompletion>();
        var deployments = queryExecutor.Query<Deployment>();

        // The rank is numbered over every joined completion, before the Success filter below,
        // because the row number sits in the same SELECT as the filter that consumes this
        // projection.
        var joined = deployments.Join(
            completions,
            deployment => deployment.Id,
            deploymentCompletion => deploymentCompletion.DeploymentId,
            (deployment, completion) => new DeploymentWithCompletionAndRank
            {
                Deployment = deployment,
                Completion = completion,
                Rank = EF.Functions.RowNumber(
                    deployment.EnvironmentId,
                    deployment.ProjectId,
                    deployment.TenantId,
                    EF.Functions.OrderByDescending(completion.CompletedTime)
                )
            }
        );
            
        // Success is checked on the completion's state, not on the deployment, so a deployment
        // counts only once it has a successful completion row.
        var filtered = joined
            .Where(g => g.Completion.State == DeploymentCompletionState.Success);

        // An empty array applies no project filter and returns results for every project.
        if (projectIds.Length != 0)
        {
            // Below 1000 IDs the filter uses ExpressionUtil.ParameterisedContains; at 1000 or more
            // it uses a plain Contains. For example, 999 IDs take the parameterised path and 1000
            // take the Contains path.
            filtered = projectIds.Length < 1000
                ? filtered.Where(ExpressionUtil.ParameterisedContains<DeploymentWithCompletionAndRank, ProjectId>(projectIds.Select(p => p.ToProjectId()).ToArray(), g => g.Deployment.ProjectId))
                : filtered.Where(g => projectIds.Select(p => p.ToProjectId()).Contains(g.Deployment.ProjectId));
        }

        // Wrapping the query makes Rank a column of a subquery, so the outer WHERE can filter on
        // it; SQL does not allow a window function result to be filtered in the same SELECT.
        var wrapped = filtered.AsSubQuery();

        // Returns one row per (project, environment, tenant), with only the deployment columns the
        // caller needs.
        return wrapped.Where(g => g.Rank == 1)
            .Select(g => new PartialDeployment(g.Deployment.Id,
                g.Deployment.ProjectId,
                g.Deployment.EnvironmentId,
                g.Deployment.TenantId,
                g.Deployment.Name,
                g.Deployment.ReleaseId));
    }
    
    // We are selecting the row number as "Rank"
    // and then filtering based off it to implement row_number() over (partition by)
    private class DeploymentWithCompletionAndRank
    {
        public required Deployment Deployment { get; init; }
        public required DeploymentCompletion Completion { get; init; }
        public required long Rank { get; init; }
    }
    public record PartialDeployment(DeploymentId Id, ProjectId ProjectId, DeploymentEnvironmentId EnvironmentId, TenantId TenantId, string Name, ReleaseId ReleaseId);
}
