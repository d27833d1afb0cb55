/*
 * Returns events as one unpaginated collection for a GET on events, hidden from API descriptions.
 * The bound request goes to the mediator and only the Events collection of its response is sent
 * back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.Bff.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Events.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetUnpaginatedEventsBffController : MixedScopedBffController
    {
        readonly IMediator mediator;

        public GetUnpaginatedEventsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The binder attribute names twelve request properties through nameof. Renaming one of
        /// them on the request therefore breaks the build instead of leaving a stale string.
        /// </summary>
        [HttpGet("events")]
        public async Task<ResourceCollection<EventResource>> GetUnpaginatedEventsBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetUnpaginatedEventsBffRequest.Ids),
                nameof(GetUnpaginatedEventsBffRequest.Regarding),
                nameof(GetUnpaginatedEventsBffRequest.RegardingAny),
                nameof(GetUnpaginatedEventsBffRequest.Users),
                nameof(GetUnpaginatedEventsBffRequest.Projects),
                nameof(GetUnpaginatedEventsBffRequest.Environments),
                nameof(GetUnpaginatedEventsBffRequest.EventGroups),
                nameof(GetUnpaginatedEventsBffRequest.Tags),
                nameof(GetUnpaginatedEventsBffRequest.DocumentTypes),
                nameof(GetUnpaginatedEventsBffRequest.EventAgents),
                nameof(GetUnpaginatedEventsBffRequest.ProjectGroups),
                nameof(GetUnpaginatedEventsBffRequest.EventCategories))]
            GetUnpaginatedEventsBffRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            // Any other parts of the response are dropped, so the caller sees just the events
            // collection.
            return result.Events;
        }
    }
}
