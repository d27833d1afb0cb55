/*
 * Deprovisions an ephemeral environment addressed through its project, with both {projectId} and
 * {environmentId} in the route available for binding into the command. The mediator's response is
 * returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments
{
    /// <summary>
    /// Differs from the project-less deprovision controller only in route, command and response
    /// types, and both forward straight to the mediator.
    /// </summary>
    public class DeprovisionEphemeralEnvironmentForProjectController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public DeprovisionEphemeralEnvironmentForProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/environments/ephemeral/{environmentId}/deprovision")]
        public async Task<DeprovisionEphemeralEnvironmentForProjectResponse> DeprovisionEphemeralEnvironmentForProject(DeprovisionEphemeralEnvironmentForProjectCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
