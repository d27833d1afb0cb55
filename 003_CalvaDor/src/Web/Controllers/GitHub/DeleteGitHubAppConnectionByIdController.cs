/*
 * Exposes a DELETE endpoint for a single connection that hands
 * DeleteGitHubAppConnectionByIdCommand to the mediator's Do call and returns the resulting
 * response as it is.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class DeleteGitHubAppConnectionByIdController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public DeleteGitHubAppConnectionByIdController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// ASP.NET Core binds the cancellation token to the request's abort signal, so passing it
        /// on lets the handler stop its work when the client disconnects.
        /// </summary>
        [HttpDelete("github/connections/{id}")]
        public async Task<DeleteGitHubAppConnectionByIdResponse> DeleteGitHubAppConnectionById([IgnoreBindParameter] DeleteGitHubAppConnectionByIdCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<DeleteGitHubAppConnectionByIdCommand, DeleteGitHubAppConnectionByIdResponse>(command, cancellationToken);
    }
}
