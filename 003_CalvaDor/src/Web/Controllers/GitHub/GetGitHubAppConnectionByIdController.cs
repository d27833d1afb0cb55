/*
 * Exposes a GET endpoint for one connection, sending GetGitHubAppConnectionByIdRequest through the
 * mediator's Request call and returning the handler's response unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubAppConnectionByIdController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubAppConnectionByIdController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// Uses the same github/connections/{id} template as the PUT and DELETE connection
        /// controllers, so the HTTP verb selects which of the three receives the call.
        /// </summary>
        [HttpGet("github/connections/{id}")]
        public async Task<GetGitHubAppConnectionByIdResponse> GetGitHubAppConnectionById([IgnoreBindParameter] GetGitHubAppConnectionByIdRequest request,
            CancellationToken cancellationToken)
            => await mediator.Request<GetGitHubAppConnectionByIdRequest, GetGitHubAppConnectionByIdResponse>(request, cancellationToken);
    }
}
