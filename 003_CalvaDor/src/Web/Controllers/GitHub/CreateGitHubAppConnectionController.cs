/*
 * Accepts a POST that creates a GitHub app connection in a space. It passes the bound command to
 * the mediator and answers with a Created result that carries the new connection id.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class CreateGitHubAppConnectionController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public CreateGitHubAppConnectionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("github/connections")]
        public async Task<CreatedResult<GitHubAppConnectionId>> CreateGitHubAppConnection(CreateGitHubAppConnectionCommand command, CancellationToken cancellationToken)
        {
            var connectionId = await mediator.Do<CreateGitHubAppConnectionCommand, GitHubAppConnectionId>(command, cancellationToken);
            // The Location path joins the space id from the incoming command with the id the
            // handler returned, giving ~/api/{space}/github/connections/{id}.
            return Created($"~/api/{command.SpaceId}/github/connections/{connectionId}", connectionId);
        }
    }
}
