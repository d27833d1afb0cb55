/*
 * Serves GET users/identity-metadata by sending the bound request to the mediator. The full
 * response is returned as it comes back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users;
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class GetUserIdentityMetadataController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetUserIdentityMetadataController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "identity-metadata" segment takes precedence over users/{id}, so this route
        /// does not collide with a lookup by id.
        /// </summary>
        [HttpGet]
        [Route("users/identity-metadata")]
        public async Task<GetUserIdentityMetadataResponse> GetUserIdentityMetadata(GetUserIdentityMetadataRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetUserIdentityMetadataRequest, GetUserIdentityMetadataResponse>(request, cancellationToken);
        }
    }
}
