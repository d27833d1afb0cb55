/*
 * Lists task summaries for the front end. The bound filter request goes to the mediator, and only
 * the response's Collection, a TaskSummaryResourceCollection, is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tasks.Bff
{
    public class ListServerTasksBffController : MixedScopedBffController
    {
        readonly IMediator mediator;

        public ListServerTasksBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tasks/list")]
        public async Task<TaskSummaryResourceCollection> ListServerTasksBff(
            [StringDelimitedByCommaSupportEnabled(nameof(ListServerTasksBffRequest.Ids), nameof(ListServerTasksBffRequest.Name), nameof(ListServerTasksBffRequest.States), nameof(ListServerTasksBffRequest.Environments), nameof(ListServerTasksBffRequest.Projects), nameof(ListServerTasksBffRequest.Runbooks), nameof(ListServerTasksBffRequest.Tenants), nameof(ListServerTasksBffRequest.TenantTags))]
            ListServerTasksBffRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<ListServerTasksBffRequest, ListServerTasksBffResponse>(request, cancellationToken);

            // The response wrapper is dropped here; the body is the collection alone.
            return response.Collection;
        }
    }
}
