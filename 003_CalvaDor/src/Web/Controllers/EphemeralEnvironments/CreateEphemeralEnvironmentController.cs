/*
 * Creates an ephemeral environment for a project through the mediator, then answers with a created
 * result that points at the new environment.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments
{
    public class CreateEphemeralEnvironmentController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public CreateEphemeralEnvironmentController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/environments/ephemeral")]
        public async Task<CreatedResult<CreateEphemeralEnvironmentResponse>> CreateEphemeralEnvironment(CreateEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The location combines the space id from the command with the id the handler
            // returned. For space Spaces-1 and environment Environments-7 it is
            // ~/api/spaces/Spaces-1/environments/Environments-7/v2, where ~ resolves against the
            // application base path.
            return Created($"~/api/spaces/{command.SpaceId}/environments/{response.Id}/v2", response);
        }
    }
}
