/*
 * Returns system information about the server on GET serverstatus/system-info, taking
 * SystemInfoResource from the mediator's reply to the bound request.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerSystemInfoController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerSystemInfoController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/system-info")]
        public async Task<SystemInfoResource?> GetServerSystemInfo(GetServerSystemInfoRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerSystemInfoRequest, GetServerSystemInfoResponse>(request, cancellationToken);
            // Nothing is filtered here, so every field the handler fills in is serialized to the
            // caller. A null resource is passed through as is.
            return response.SystemInfoResource;
        }
    }
}
