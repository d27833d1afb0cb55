/*
 * Reports the Redis status on GET serverstatus/redis by asking the mediator and returning the
 * RedisStatus part of its reply.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    /// <summary>
    /// IgnoreApi leaves this controller out of the generated API description, so its route does not
    /// show in API explorer output.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetRedisStatusController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetRedisStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/redis")]
        [AllowAnonymous]
        public async Task<RedisStatusResource?> GetRedisStatus(GetRedisStatusRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRedisStatusRequest, GetRedisStatusResponse>(request, cancellationToken);
            return response.RedisStatus;
        }
    }
}
