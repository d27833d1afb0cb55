/*
 * Reports the projects affected by a change to the project in the route, sending the bound request
 * to the mediator and returning its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetProjectsAffectedByChangeBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetProjectsAffectedByChangeBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Bound to POST, yet dispatched with mediator.Request like the lookups rather than Do like
        /// the create, delete and set commands.
        /// </summary>
        [HttpPost("projects/{projectId}/affected-by-change")]
        public async Task<GetProjectsAffectedByChangeBffResponse> GetProjectsAffectedByChangeBff(GetProjectsAffectedByChangeBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetProjectsAffectedByChangeBffRequest, GetProjectsAffectedByChangeBffResponse>(request, cancellationToken);
    }
}
