/*
 * Returns task statistics for the front end. The bound filters go to the mediator, and its
 * response is returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tasks.Bff
{
    public class GetServerTaskStatisticsBffController : MixedScopedBffController
    {
        readonly IMediator mediator;

        public GetServerTaskStatisticsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tasks/statistics")]
        public async Task<GetServerTaskStatisticsBffResponse> GetServerTaskStatisticsBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetServerTaskStatisticsBffRequest.Ids), nameof(GetServerTaskStatisticsBffRequest.Name), nameof(GetServerTaskStatisticsBffRequest.States), nameof(GetServerTaskStatisticsBffRequest.Environments), nameof(GetServerTaskStatisticsBffRequest.Projects), nameof(GetServerTaskStatisticsBffRequest.Runbooks), nameof(GetServerTaskStatisticsBffRequest.Tenants), nameof(GetServerTaskStatisticsBffRequest.TenantTags))]
            GetServerTaskStatisticsBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request<GetServerTaskStatisticsBffRequest, GetServerTaskStatisticsBffResponse>(request, cancellationToken);
        }
    }
}
