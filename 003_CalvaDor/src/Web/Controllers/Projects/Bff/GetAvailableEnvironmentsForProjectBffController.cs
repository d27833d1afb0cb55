/*
 * Lists the environments available to a single project. The projectId route value is bound into
 * the request, and the mediator's GetAvailableEnvironmentsForProjectBffResponse is returned as it
 * is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetAvailableEnvironmentsForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetAvailableEnvironmentsForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Goes through mediator.Request, the call these controllers use for lookups, while create,
        /// delete, set and start commands go through Do.
        /// </summary>
        [HttpGet("projects/{projectId}/environments")]
        public async Task<GetAvailableEnvironmentsForProjectBffResponse> GetAvailableEnvironmentsForProjectBff(GetAvailableEnvironmentsForProjectBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetAvailableEnvironmentsForProjectBffRequest, GetAvailableEnvironmentsForProjectBffResponse>(request, cancellationToken);
    }
}
