/*
 * Serves GET users/{id}. The route id is bound into a GetUserByIdRequest, the request is sent
 * through the mediator, and the response's UserResource is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class GetUserByIdController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetUserByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet]
        [Route("users/{id}")]
        public async Task<UserResource> GetUserById(GetUserByIdRequest request, CancellationToken cancellationToken)
        {
            // The response wrapper is dropped here. A caller gets the bare resource, matching the
            // shape returned by the create and modify user actions.
            return (await mediator.Request<GetUserByIdRequest, GetUserByIdResponse>(request, cancellationToken)).UserResource;
        }
    }
}
