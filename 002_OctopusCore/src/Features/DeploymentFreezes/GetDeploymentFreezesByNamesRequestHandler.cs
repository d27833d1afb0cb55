/*
 * Looks up deployment freezes by partial match against the requested names and returns them as
 * resources. Each freeze is mapped on its own: its schedule dates are worked out against the
 * current UTC time, its tenant scope is copied into new triples, and its other fields are copied
 * across. The list is materialised before the response is built, so all clock reads and mapping
 * happen inside Handle.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using Octopus.Time;

namespace Octopus.Core.Features.DeploymentFreezes
{
    public class GetDeploymentFreezesByNamesRequestHandler : IHandleRequest<GetDeploymentFreezesByNamesRequest, GetDeploymentFreezesByNamesResponse>
    {
        readonly IReadOnlyDocumentStore<Model.DeploymentFreezes.DeploymentFreeze, DeploymentFreezeId> deploymentFreezes;
        readonly IClock clock;

        public GetDeploymentFreezesByNamesRequestHandler(IReadOnlyDocumentStore<Model.DeploymentFreezes.DeploymentFreeze, DeploymentFreezeId> deploymentFreezes, IClock clock)
        {
            this.deploymentFreezes = deploymentFreezes;
            this.clock = clock;
        }

        public async Task<GetDeploymentFreezesByNamesResponse> Handle(GetDeploymentFreezesByNamesRequest request, CancellationToken cancellationToken)
        {
            var allFreezes = await deploymentFreezes.FindByPartialNameAsync(request.DeploymentFreezeNames.ToArray(), cancellationToken);
            var deploymentFreezeResources = allFreezes.Select(
                    d =>
                    {
                        // Same choice as for a single freeze: the occurrence in progress now,
                        // otherwise the next upcoming one, or null when the freeze does not recur.
                        var dates = d.RecurringSchedule?.GetCurrentScheduleDates(clock.GetUtcTime(), d.StartDate, d.EndDate) ?? d.RecurringSchedule?.GetUpcomingScheduleDates(clock.GetUtcTime(), d.StartDate, d.EndDate);
                        // The project-environment scope goes through the constructor. The tenant
                        // scope is rebuilt as a ReferenceCollection of TenantProjectEnvironment
                        // values carrying the same tenant, project and environment ids.
                        return new DeploymentFreezeResource(d.Id, d.Name, d.StartDate, d.EndDate, d.ProjectEnvironmentScope)
                        {
                            TenantProjectEnvironmentScope = new ReferenceCollection<TenantProjectEnvironment>(d.TenantProjectEnvironmentScope.Select(s => new TenantProjectEnvironment(s.TenantId, s.ProjectId, s.EnvironmentId))),
                            RecurringSchedule = d.RecurringSchedule?.ToRecurringScheduleResource(dates),
                            OwnerId = d.OwnerId,
                            Description = d.Description
                        };
                    })
                .ToList();

            return new GetDeploymentFreezesByNamesResponse
            {
                DeploymentFreezes = deploymentFreezeResources
            };
        }
    }
}
