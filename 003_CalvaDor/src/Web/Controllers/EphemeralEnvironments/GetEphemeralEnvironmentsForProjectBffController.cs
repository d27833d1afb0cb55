/*
 * Serves, through a GET, the ephemeral environments of one project. The bound request goes to the
 * mediator and the handler's response is returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments
{
    public class GetEphemeralEnvironmentsForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetEphemeralEnvironmentsForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route has no trailing segment, so it stays distinct from the .../configure GET in
        /// the onboarding controller.
        /// </summary>
        [HttpGet("projects/{projectId}/ephemeral-environments")]
        public async Task<GetEphemeralEnvironmentsForProjectBffResponse> GetEphemeralEnvironmentsForProjectBff(GetEphemeralEnvironmentsForProjectBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
