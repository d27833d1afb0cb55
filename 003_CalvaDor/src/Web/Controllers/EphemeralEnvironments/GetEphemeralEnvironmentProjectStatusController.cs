/*
 * Answers a GET for the status of an ephemeral environment within a project. It sends the bound
 * request through the mediator's Request path rather than Do and returns the result as the
 * response body.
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
    public class GetEphemeralEnvironmentProjectStatusController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetEphemeralEnvironmentProjectStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/environments/ephemeral/{id}/status")]
        public async Task<GetEphemeralEnvironmentProjectStatusResponse> GetEphemeralEnvironmentProjectStatus(GetEphemeralEnvironmentProjectStatusRequest request, CancellationToken cancellationToken)
        {
            // The route values {projectId} and {id} are available to bind into the request object.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
