/*
 * Lists the server's time zones on GET serverstatus/timezones by querying the mediator and
 * returning the Resources list from its reply.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerStatusTimeZonesController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerStatusTimeZonesController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("serverstatus/timezones")]
        public async Task<List<ServerTimezoneResource>?> GetServerStatusTimeZones(GetServerStatusTimeZonesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerStatusTimeZonesRequest, GetServerStatusTimeZonesResponse>(request, cancellationToken);
            // The nullable list is forwarded untouched. An empty list serializes as [], while a
            // null follows the framework's null-result handling, so callers may see the two
            // differently.
            return response.Resources;
        }
    }
}
