/*
 * Deprovisions one ephemeral environment identified by the {id} route segment, with no project in
 * the route. It dispatches the bound command to the mediator and returns the handler's response.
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
    public class DeprovisionEphemeralEnvironmentController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public DeprovisionEphemeralEnvironmentController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("environments/ephemeral/{id}/deprovision")]
        public async Task<DeprovisionEphemeralEnvironmentResponse> DeprovisionEphemeralEnvironment(DeprovisionEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
        {
            // Nothing is added to or checked on the response here, and any failure surfaces from
            // the handler.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
