/*
 * Searches events for a hidden GET at events/search. It hands the bound request to the mediator
 * and returns the full response rather than extracting a collection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.Bff.MessageContracts;
using Octopus.Core.Features.Events.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Events.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class SearchEventsBffController : MixedScopedBffController
    {
        readonly IMediator mediator;

        public SearchEventsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The attribute lists ten request properties. Unlike in the unpaginated events controller,
        /// Ids and Regarding are not among them, so only the named properties are covered by this
        /// binder attribute.
        /// </summary>
        [HttpGet("events/search")]
        public async Task<SearchEventsBffResponse> SearchEventsBff(
            [StringDelimitedByCommaSupportEnabled(nameof(SearchEventsBffRequest.RegardingAny),
                nameof(SearchEventsBffRequest.Users),
                nameof(SearchEventsBffRequest.Projects),
                nameof(SearchEventsBffRequest.Environments),
                nameof(SearchEventsBffRequest.EventGroups),
                nameof(SearchEventsBffRequest.Tags),
                nameof(SearchEventsBffRequest.DocumentTypes),
                nameof(SearchEventsBffRequest.EventAgents),
                nameof(SearchEventsBffRequest.ProjectGroups),
                nameof(SearchEventsBffRequest.EventCategories))]
            SearchEventsBffRequest request, CancellationToken cancellationToken)
        {
            // The cancellation token is passed through so an aborted request can stop the search.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
