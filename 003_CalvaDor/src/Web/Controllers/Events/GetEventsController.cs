/*
 * Serves events for a GET on events, either as paginated JSON or as a CSV download. The bound
 * request goes to the mediator, and the action picks the output format from the request flag and
 * what the handler returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Events
{
    public class GetEventsController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetEventsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("events")]
        public async Task<IActionResult> GetEvents([StringDelimitedByCommaSupportEnabled(nameof(GetEventsRequest.Ids),
                nameof(GetEventsRequest.Regarding),
                nameof(GetEventsRequest.RegardingAny),
                nameof(GetEventsRequest.Users),
                nameof(GetEventsRequest.Projects),
                nameof(GetEventsRequest.Environments),
                nameof(GetEventsRequest.EventGroups),
                nameof(GetEventsRequest.Tags),
                nameof(GetEventsRequest.DocumentTypes),
                nameof(GetEventsRequest.EventAgents),
                nameof(GetEventsRequest.ProjectGroups),
                nameof(GetEventsRequest.EventCategories))]
            GetEventsRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);

            // CSV is sent only when asked for and when the handler produced it. With AsCsv true
            // but no CSV resource, the action falls back to the JSON page.
            if (request.AsCsv && result.EventsCsvResource != null)
            {
                // The timestamp is in UTC with underscores as separators, so the name contains no
                // colons. Two exports in the same second get the same name.
                var fileName = $"Audit_export_{DateTime.UtcNow:yyyy_MM_dd__HH_mm_ss_UTC}.csv";
                return new CsvFileResult(result.EventsCsvResource, fileName);
            }

            return Ok(result.PaginatedEvents);
        }
    }
}
