/*
 * Handles PUT platformhub/github/connections/{id} at system scope under ExperimentalApi,
 * forwarding the modify command to the mediator's Do and returning the handler's response.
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
    public class ModifyPlatformHubGitHubAppConnectionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ModifyPlatformHubGitHubAppConnectionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("platformhub/github/connections/{id}")]
        public async Task<ModifyPlatformHubGitHubAppConnectionResponse> ModifyPlatformHubGitHubAppConnection(ModifyPlatformHubGitHubAppConnectionCommand command, CancellationToken cancellationToken)
        {
            // The response goes back as the body, with no Created wrapper or location.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
