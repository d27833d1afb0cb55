/*
 * Serves the front end's tasks route. The bound request goes to the mediator, and the response's
 * Tasks are returned as a PaginatedCollection<TaskResource>.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tasks.Bff
{
    public class ListUnpaginatedTasksBffController : MixedScopedBffController
    {
        readonly IMediator mediator;

        public ListUnpaginatedTasksBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tasks")]
        public async Task<PaginatedCollection<TaskResource>> ListUnpaginatedTasksBff(
            [StringDelimitedByCommaSupportEnabled(nameof(ListUnpaginatedTasksBffRequest.Ids), nameof(ListUnpaginatedTasksBffRequest.Name), nameof(ListUnpaginatedTasksBffRequest.States))]
            ListUnpaginatedTasksBffRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<ListUnpaginatedTasksBffRequest, ListUnpaginatedTasksBffResponse>(request, cancellationToken);

            // The response wrapper is not sent; the body is the Tasks collection alone.
            return response.Tasks;
        }
    }
}
