/*
 * Serves the project intents for the project named in the route by sending the bound request
 * through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectIntents.Bff.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProjectIntents
{
    public class GetProjectIntentsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetProjectIntentsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The response wrapper is unwrapped after the await, so callers get the
        /// ProjectIntentsResource itself rather than GetProjectIntentsBffResponse.
        /// </summary>
        [HttpGet("projects/{projectName}/intents")]
        public async Task<ProjectIntentsResource> GetProjectIntentsBff(GetProjectIntentsBffRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetProjectIntentsBffRequest, GetProjectIntentsBffResponse>(request, cancellationToken)).ProjectIntents;
    }
}
