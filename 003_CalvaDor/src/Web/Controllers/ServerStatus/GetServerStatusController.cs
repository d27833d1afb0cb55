/*
 * Answers GET serverstatus with the server status resource, obtained by passing the bound request
 * through the mediator and taking ServerStatus from the reply.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerStatusController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("serverstatus")]
        public async Task<ServerStatusResource?> GetServerStatus(GetServerStatusRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerStatusRequest, GetServerStatusResponse>(request, cancellationToken);
            // Unlike the health endpoint, this action never changes the HTTP status code, whatever
            // the returned status contains.
            return response.ServerStatus;
        }
    }
}
