/*
 * Answers a request for one deployment freeze by id. It reads the freeze from the document store,
 * works out which schedule dates to report, and copies the stored fields into the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.DeploymentFreezes
{
    public class GetDeploymentFreezeByIdRequestHandler : IHandleRequest<GetDeploymentFreezeByIdRequest, GetDeploymentFreezeByIdResponse>
    {
        readonly IReadOnlyDocumentStore<Model.DeploymentFreezes.DeploymentFreeze, CalvaDor.MessageContracts.Features.DeploymentFreeze.DeploymentFreezeId> deploymentFreezeDocumentStore;
        readonly IClock clock;

        public GetDeploymentFreezeByIdRequestHandler(IReadOnlyDocumentStore<Model.DeploymentFreezes.DeploymentFreeze, CalvaDor.MessageContracts.Features.DeploymentFreeze.DeploymentFreezeId> deploymentFreezeDocumentStore, IClock clock)
        {
            this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
            this.clock = clock;
        }

        public async Task<GetDeploymentFreezeByIdResponse> Handle(GetDeploymentFreezeByIdRequest request, CancellationToken cancellationToken)
        {
            var result = await deploymentFreezeDocumentStore.GetAsync(request.Id, cancellationToken);

            // For a recurring freeze, the dates of the occurrence in progress at the current UTC
            // time are used. When that yields null, it falls back to the next upcoming occurrence.
            // A freeze without a recurring schedule gets null dates.
            var dates = result.RecurringSchedule?.GetCurrentScheduleDates(clock.GetUtcTime(), result.StartDate, result.EndDate) ?? result.RecurringSchedule?.GetUpcomingScheduleDates(clock.GetUtcTime(), result.StartDate, result.EndDate);

            // The recurring schedule resource is built from the dates chosen above and is null for
            // a one-off freeze, whose window is reported only through StartDate and EndDate.
            return new GetDeploymentFreezeByIdResponse(result.Id,
                result.Name,
                result.StartDate,
                result.EndDate,
                result.ProjectEnvironmentScope,
                result.TenantProjectEnvironmentScope,
                result.RecurringSchedule?.ToRecurringScheduleResource(dates),
                result.OwnerId,
                result.Description);
        }
    }
}
