/*
 * Answers a deployment freeze query by reading freezes from a read-only document store and
 * narrowing them by name fragment, ids, project and tenant scope, environment scope, completion
 * and status. The whole filtered list comes back from FilterDeploymentFreezes, and Handle then
 * pages it. Each page entry becomes a resource that carries its recurring schedule's current or
 * next occurrence, worked out from the clock. Only FilterByPartialName is applied to the store
 * query; every later filter runs in memory after AsEnumerable.
 */
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.DeploymentFreezes.Mapping;

namespace Octopus.Core.Features.DeploymentFreezes
{
    public class GetDeploymentFreezesRequestHandler : IHandleRequest<GetDeploymentFreezesRequest, GetDeploymentFreezesResponse>
    {
        /// <summary>
        /// Read-only source of freeze documents; this handler never writes.
        /// </summary>
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
        /// <summary>
        /// Supplies "now" for occurrence dates and, when no effective date is given, for the
        /// completion and status checks.
        /// </summary>
        readonly IClock clock;

        public GetDeploymentFreezesRequestHandler(IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore, IClock clock)
        {
            this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
            this.clock = clock;
        }

        public async Task<GetDeploymentFreezesResponse> Handle(GetDeploymentFreezesRequest request, CancellationToken cancellationToken)
        {
            // Skip 0 and take int.MaxValue make the filter return every match, so the full count
            // is known before paging.
            var allDeploymentFreezes = FilterDeploymentFreezes(request.Ids,
                                                            request.PartialName,
                                                            request.ProjectIds,
                                                            request.TenantIds,
                                                            request.EnvironmentIds,
                                                            request.IncludeComplete,
                                                            0,
                                                            int.MaxValue,
                                                            request.Status,
                                                            request.EffectiveDate,
                                                            cancellationToken);
            // The request's Skip and Take are applied here, to the full filtered list. For
            // example, with 25 matches, Skip 20 and Take 10 give 5 resources with a count of 25.
            var deploymentFreezes = allDeploymentFreezes.Skip(request.Skip)
                                                        .Take(request.Take)
                                                        .ToList();
            // The total passed as the count is the number of matches before Skip and Take.
            var response = new GetDeploymentFreezesResponse(deploymentFreezes.Select(d =>
                                                                                      {
                                                                                          // Both lookups use the stored StartDate and EndDate.
                                                                                          // If the time is inside an occurrence, that
                                                                                          // occurrence is used; otherwise the next one is
                                                                                          // used. The value is null when there is no recurring
                                                                                          // schedule, or when neither lookup finds a period.
                                                                                          var currentOrUpComingPeriod = d.RecurringSchedule?.GetCurrentScheduleDates(clock.GetUtcTime(), d.StartDate, d.EndDate) ?? d.RecurringSchedule?.GetUpcomingScheduleDates(clock.GetUtcTime(), d.StartDate, d.EndDate);
                                                                                          return new DeploymentFreezeResource(d.Id, d.Name, d.StartDate, d.EndDate, d.ProjectEnvironmentScope)
                                                                                                 {
                                                                                                     TenantProjectEnvironmentScope = new ReferenceCollection<TenantProjectEnvironment>(d.TenantProjectEnvironmentScope.Select(s => new TenantProjectEnvironment(s.TenantId, s.ProjectId, s.EnvironmentId))),
                                                                                                     RecurringSchedule = d.RecurringSchedule?.ToRecurringScheduleResource(currentOrUpComingPeriod),
                                                                                                     OwnerId = d.OwnerId,
                                                                                                     Description = d.Description
                                                                                                 };
                                                                                      }).ToList(),
                                             allDeploymentFreezes.Count);

            await Task.CompletedTask;

            return response;
        }

        /// <summary>
        /// Each filter narrows the previous one, so the criteria combine with AND. An empty id
        /// collection, a null includeComplete or true, and a null status each leave that filter
        /// off.
        /// </summary>
        List<DeploymentFreeze> FilterDeploymentFreezes(IReadOnlyCollection<DeploymentFreezeId> deploymentFreezeIds,
                                                       string partialName,
                                                       IReadOnlyCollection<ProjectId> projectIds,
                                                       IReadOnlyCollection<TenantId> tenantIds,
                                                       IReadOnlyCollection<DeploymentEnvironmentId> environmentIds,
                                                       bool? includeComplete,
                                                       int skip,
                                                       int take,
                                                       string status,
                                                       DateTimeOffset? effectiveDate,
                                                       CancellationToken cancellationToken)
        {
            var deploymentFreezes = deploymentFreezeDocumentStore.Query()
                                                                 .FilterByPartialName(partialName)
                                                                 .AsEnumerable();
            // Ids are matched by equality against the request's collection.
            if (deploymentFreezeIds.Any())
            {
                deploymentFreezes = deploymentFreezes.Where(d => deploymentFreezeIds.Contains(d.Id));
            }

            // Project and tenant criteria combine with OR. A freeze matches if any project key in
            // its project scope is requested, or if any tenant scope entry has a requested project
            // or a requested tenant. For example, with projects {P1} and tenants {T1}, a freeze
            // scoped only to tenant T2 on P1 still matches through P1.
            if (projectIds.Any() || tenantIds.Any())
            {
                // These Select calls are lazy and are enumerated again for every Contains check.
                // They compare the underlying Value of each id, not the id objects.
                var projectIdsValues = projectIds.Select(p => p.Value);
                var tenantIdsValues = tenantIds.Select(t => t.Value);
                deploymentFreezes = deploymentFreezes.Where(d => d.ProjectEnvironmentScope.Keys.Any(pid => projectIdsValues.Contains(pid.Value)) ||
                                                                 d.TenantProjectEnvironmentScope.Any(tpe => projectIdsValues.Contains(tpe.ProjectId.Value)) ||
                                                                 d.TenantProjectEnvironmentScope.Any(tpe => tenantIdsValues.Contains(tpe.TenantId.Value)));
            }

            if (environmentIds.Any())
            {
                // A hash set of raw values gives fast lookups across every environment list of
                // every freeze.
                var envValues = environmentIds.Select(e => e.Value).ToHashSet();
                // A freeze matches if any environment list in its project scope holds a requested
                // environment, or if any tenant scope entry names one.
                deploymentFreezes = deploymentFreezes.Where(d => d.ProjectEnvironmentScope.Values.Any(envs => envs.Any(e => envValues.Contains(e.Value))) ||
                                                                 d.TenantProjectEnvironmentScope.Any(tpe => envValues.Contains(tpe.EnvironmentId.Value)));
            }
            
            // Completed freezes are removed only when includeComplete is explicitly false.
            if (includeComplete != null && !includeComplete.Value)
            {
                // An effective date lets the caller ask about a time other than now.
                var timeToCheck = effectiveDate ?? clock.GetUtcTime();
                // A recurring freeze is kept while inside an occurrence or while another occurrence
                // is still to come. A one-off freeze is kept while the time is before EndDate, so a
                // freeze ending exactly at the checked time is excluded.
                deploymentFreezes = deploymentFreezes.Where(f => (f.RecurringSchedule != null && (f.RecurringSchedule.IsWithinSchedule(timeToCheck, f.StartDate, f.EndDate) || f.RecurringSchedule.GetUpcomingScheduleDates(timeToCheck, f.StartDate, f.EndDate) != null)) || (f.RecurringSchedule == null && f.EndDate > timeToCheck));
            }
            
            if (status != null)
            {
                // Status text is computed for each freeze from the clock and the effective date,
                // and compared without regard to case or culture.
                deploymentFreezes = deploymentFreezes.Where(d => d.GetStatus(clock, effectiveDate).Equals(status, StringComparison.InvariantCultureIgnoreCase));
            }

            return deploymentFreezes.Skip(skip)
                                    .Take(take)
                                    .ToList();
        }
    }
}
