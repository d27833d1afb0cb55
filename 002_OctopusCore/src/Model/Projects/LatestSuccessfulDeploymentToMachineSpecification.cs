// The project's latest-successful-deployment-to-machine query, written from its caller (MachineEligibleForReleaseMachineFilter in 003's ScheduledJobs) and the older schedule's ranking SQL in 003's Schedules.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects;

/// <summary>
/// The kind of execution whose latest success is looked for; a deployment succeeds with the
/// DeploymentSucceeded event.
/// </summary>
public enum LatestSuccessfulDeploymentAction
{
    /// <summary>
    /// This is the only action; ListAsync returns rows only when this value is among the requested
    /// actions.
    /// </summary>
    Deploy
}

/// <summary>
/// Selects, for one machine, the latest successful deployment of each environment, project and
/// tenant combination, keeping only the given environments, tenants (a null tenant is the
/// untenanted one) and actions.
/// </summary>
public class LatestSuccessfulDeploymentToMachineSpecification
{
    /// <summary>
    /// Stores the filters as given; nothing is checked until ListAsync runs.
    /// </summary>
    public LatestSuccessfulDeploymentToMachineSpecification(string deploymentTargetId, IReadOnlyCollection<IEnvironmentSpecification> environments, IReadOnlyCollection<TenantId?> tenantIds, IReadOnlyCollection<LatestSuccessfulDeploymentAction> actions)
    {
        DeploymentTargetId = deploymentTargetId;
        Environments = environments;
        TenantIds = tenantIds;
        Actions = actions;
    }

    public string DeploymentTargetId { get; }
    public IReadOnlyCollection<IEnvironmentSpecification> Environments { get; }
    public IReadOnlyCollection<TenantId?> TenantIds { get; }
    public IReadOnlyCollection<LatestSuccessfulDeploymentAction> Actions { get; }

    internal async Task<List<LatestSuccessfulDeploymentToMachine>> ListAsync(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
    {
        // With no Deploy action there is nothing to look for, so an empty list comes back without
        // touching the database.
        if (!Actions.Contains(LatestSuccessfulDeploymentAction.Deploy))
            return new List<LatestSuccessfulDeploymentToMachine>();

        // The enum member's name is the value the Event table's Category column is compared with.
        var eventCategory = EventCategory.DeploymentSucceeded.ToString();
        // The interpolated values become query parameters. Each deployment joined to the machine
        // and to its success events is ranked within its environment, project and tenant. SQL
        // Server groups null tenants together, so untenanted deployments form one partition, and
        // rank 1 is the deployment whose event occurred last.
        var rows = await queryExecutor.DbContext.Database.SqlQuery<Row>($@"
                SELECT d.Id, d.ReleaseId, d.ProjectId, d.EnvironmentId, d.TenantId, d.SpaceId, d.MachineId
                FROM (
                    SELECT
                    [Deployment].*,
                    [DeploymentRelatedMachine].MachineId,
                    ROW_NUMBER() OVER (PARTITION BY [Deployment].EnvironmentId, [Deployment].ProjectId, [Deployment].TenantId ORDER BY [Event].[Occurred] DESC) AS [Rank]
                    FROM [Deployment]
                    INNER JOIN [DeploymentRelatedMachine]
                        ON [Deployment].Id = [DeploymentRelatedMachine].DeploymentId
                    INNER JOIN [EventRelatedDocument]
                        ON [EventRelatedDocument].RelatedDocumentId = [Deployment].Id
                    INNER JOIN [Event]
                        ON [Event].Id = [EventRelatedDocument].EventId
                    WHERE [Event].Category = {eventCategory}
                    AND [DeploymentRelatedMachine].MachineId = {DeploymentTargetId}
                ) d
                WHERE [Rank] = 1").ToListAsync(cancellationToken);

        // Filtering happens in memory after ranking. Environment and tenant are part of the
        // partition, so dropping whole partitions here gives the same result as filtering in SQL.
        // Environment ids match case-insensitively.
        var environmentIds = Environments.Select(e => e.Value).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Tenant ids match exactly, and a null entry keeps untenanted rows: with TenantIds {null},
        // only deployments whose TenantId is null are returned, and an empty collection returns
        // nothing.
        var tenantIds = TenantIds.Select(t => t?.Value).ToHashSet();
        // Each surviving row becomes a result with typed ids; a null tenant is passed through as
        // null.
        return rows
            .Where(r => environmentIds.Contains(r.EnvironmentId) && tenantIds.Contains(r.TenantId))
            .Select(r => new LatestSuccessfulDeploymentToMachine(r.Id, new ProjectId(r.ProjectId), new ReleaseId(r.ReleaseId),
                new DeploymentEnvironmentId(r.EnvironmentId), r.TenantId == null ? null! : new TenantId(r.TenantId), new SpaceId(r.SpaceId), r.MachineId))
            .ToList();
    }

    /// <summary>
    /// The property names match the selected column names, which is how SqlQuery maps each result
    /// row.
    /// </summary>
    class Row
    {
        public string Id { get; set; } = null!;
        public string ReleaseId { get; set; } = null!;
        public string ProjectId { get; set; } = null!;
        public string EnvironmentId { get; set; } = null!;
        public string? TenantId { get; set; }
        public string SpaceId { get; set; } = null!;
        public string MachineId { get; set; } = null!;
    }
}

public static class LatestSuccessfulDeploymentToMachineQueryExecutorExtensionMethods
{
    /// <summary>
    /// Runs the specification and casts each result to T.
    /// </summary>
    public static async Task<List<T>> ListAsync<T>(this IOctopusQueryExecutor queryExecutor, LatestSuccessfulDeploymentToMachineSpecification specification, CancellationToken cancellationToken)
        where T : LatestSuccessfulDeploymentToMachine
        => (await specification.ListAsync(queryExecutor, cancellationToken)).Cast<T>().ToList();
}
