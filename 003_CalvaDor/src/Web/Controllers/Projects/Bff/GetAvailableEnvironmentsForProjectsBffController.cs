/*
 * Returns available environments for a set of projects in the current space. It passes the bound
 * request to the mediator and returns the response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetAvailableEnvironmentsForProjectsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetAvailableEnvironmentsForProjectsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Same route as the across-all-spaces controller, but this one derives from
        /// SpaceScopedBffController and carries no comma-delimited binding attribute on its
        /// request.
        /// </summary>
        [HttpPost("projects/environments")]
        public async Task<GetAvailableEnvironmentsForProjectsBffResponse> GetAvailableEnvironmentsForProjectsBff(GetAvailableEnvironmentsForProjectsBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetAvailableEnvironmentsForProjectsBffRequest, GetAvailableEnvironmentsForProjectsBffResponse>(request, cancellationToken);
    }
}
