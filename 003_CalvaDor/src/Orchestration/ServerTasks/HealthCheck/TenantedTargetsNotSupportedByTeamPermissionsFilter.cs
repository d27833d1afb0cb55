/*
 * Narrows the machines picked for a health check to those whose tenants the task's user can reach
 * through tenant-scoped team roles. Filter skips all database work when no deployment target has
 * tenants. Otherwise, in one unit of work, it finds the event tied to the task id, then the teams
 * holding that event's user, then those teams' scoped user roles. The input comes back unchanged
 * when no event is found, the event's user is the system user, or no role names a tenant. In every
 * other case, tenanted targets sharing no tenant with any role scope are logged and removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class TenantedTargetsNotSupportedByTeamPermissionsFilter : IHealthCheckMachineFilter
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// Decides whether the event lookup adds a recompile query hint.
        /// </summary>
        readonly RecompileEventRelatedDocumentQueriesFeatureToggle recompileFeatureToggle;

        public TenantedTargetsNotSupportedByTeamPermissionsFilter(IUnitOfWorkExecutor unitOfWorkExecutor,
            RecompileEventRelatedDocumentQueriesFeatureToggle recompileFeatureToggle)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.recompileFeatureToggle = recompileFeatureToggle;
        }

        public async Task<IEnumerable<Machine>> Filter(ServerTaskId serverTaskId, IEnumerable<Machine> machines,
            ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Materializes the input once, because it is enumerated several times below and
            // returned as is on the early paths.
            machines = machines.ToList();

            // Only deployment targets carry tenant ids, so other machine kinds are never excluded.
            var targets = machines.OfType<DeploymentTarget>().ToList();

            // If there are no targets with a tenantedDeploymentParticipation, then there can't be anything to filter
            // Users who can see deployment items have unrestricted permissions if they don't have any teams assigned with user roles in scope of tenants
            if (!targets.Any(x => x.TenantIds.Any())) return machines;

            return await unitOfWorkExecutor.Execute<IOctopusDbContextProvider, IReadOnlyDocumentStore<Event, string>,
                    IReadOnlyDocumentStore<TeamReadModel, string>, IDocumentStore<ScopedUserRole, string>, IEnumerable<Machine>>(
                async (dbContextProvider, eventDocumentStore, teamDocumentStore, scopedUserRoleDocumentStore, ct) =>
                {
                    var dbContext = await dbContextProvider.GetAsync(ct);
                    var thisEvent = await GetEventForTaskId(eventDocumentStore, dbContext.Set<EventRelatedDocument>(),
                        serverTaskId.Value, ct);

                    // If the task has no corresponding event, person is probably not authorized to see it
                    // No need to filter by tenant-scoped user role in this case, just don't do anything
                    if (thisEvent == null || thisEvent.Username == User.SystemUser.Username) return machines;

                    // Teams are matched on the event's UserId rather than the username checked
                    // above. Whole team documents are loaded and only their ids kept.
                    var teamIds = (await teamDocumentStore.Query(QueryOptions.Default)
                            .Where(team => team.TeamMembers.Any(member => member.UserId == thisEvent.UserId))
                            .ToListAsync(cancellationToken))
                        .Select(t => t.Id)
                        .ToList();
                    var scopedUserRoles = await scopedUserRoleDocumentStore.AsReadOnly().Query()
                        .Where(sur => teamIds.Contains(sur.TeamId))
                        .ToListAsync(ct);

                    // For example, two roles that list no tenants leave the machines untouched.
                    if (!scopedUserRoles.SelectMany(g => g.TenantsInScope).Any())
                    {
                        return machines;
                    }

                    // Ids may repeat across roles; Intersect below ignores duplicates.
                    var authorizedTenantIds = scopedUserRoles.SelectMany(g => g.TenantsInScope)
                        .Select(t => t.TenantId)
                        .ToArray();

                    // A target is excluded only when none of its tenants is in any scope, so one
                    // shared tenant keeps it; targets with no tenants at all are not filtered.
                    var targetsToExclude = targets.Where(t =>
                        t.TenantIds.Any() && authorizedTenantIds.Intersect(t.TenantIds).None())
                        .ToList();
                    // The plural suffix is dropped only for a count of one, and the line is logged
                    // even when nothing is excluded.
                    taskLog.Verbose(
                        $"Excluding {targetsToExclude.Count} target{(targetsToExclude.Count == 1 ? "" : "s")} from the health check " +
                        $"because the user does not have access to their tenants: {targetsToExclude.Select(t => t.Name).ReadableJoin("and")}.");

                    // The excluded entries are instances taken from the same materialized list, so
                    // Except removes exactly them.
                    return machines.Except(targetsToExclude).ToList();
                }, cancellationToken);
        }

        /// <summary>
        /// Joins events to their related-document rows and returns the first event whose related
        /// document id equals the task id, or null if there is none. The query sets no order, so
        /// which event wins among several matches is not fixed.
        /// </summary>
        async Task<Event> GetEventForTaskId(IReadOnlyDocumentStore<Event, string> eventDocumentStore, IQueryable<EventRelatedDocument> relatedDocumentSource, string taskId, CancellationToken cancellationToken)
        {
            var eventForTaskQuery = eventDocumentStore.Query()
                .Join(relatedDocumentSource, e => e.Id, rd => rd.EventId, (e, rd) => new { e, rd })
                .Where(x => x.rd.RelatedDocumentId == taskId)
                .Select(x => x.e);

            // The recompile hint is applied only while the toggle is on.
            if (recompileFeatureToggle.IsEnabled)
            {
                eventForTaskQuery = eventForTaskQuery.WithQueryHints(QueryHint.Recompile);
            }

            return await eventForTaskQuery.FirstOrDefaultAsync(cancellationToken);
        }
    }
}
