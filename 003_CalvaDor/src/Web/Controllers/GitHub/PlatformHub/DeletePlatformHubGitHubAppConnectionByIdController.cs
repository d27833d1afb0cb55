/*
 * Deletes a platform hub GitHub App connection by id at system scope; the controller carries
 * ExperimentalApi, and its one action hands the bound command to the mediator's Do and returns the
 * response as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub.PlatformHub
{
    [ExperimentalApi]
    public class DeletePlatformHubGitHubAppConnectionByIdController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DeletePlatformHubGitHubAppConnectionByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("platformhub/github/connections/{id}")]
        public async Task<DeletePlatformHubGitHubAppConnectionByIdResponse> DeletePlatformHubGitHubAppConnectionById(DeletePlatformHubGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
        {
            // The cancellation token flows through to the handler.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
