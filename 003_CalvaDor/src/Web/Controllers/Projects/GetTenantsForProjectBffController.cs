/*
 * Returns the tenants for one project on the BFF surface. The request bound from the route goes to
 * the mediator, and its response is returned unchanged.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Spaces;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetTenantsForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantsForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/tenants")]
        public async Task<GetTenantsForProjectBffResponse> GetTenantsForProjectBff(GetTenantsForProjectBffRequest request, CancellationToken cancellationToken) =>
            await mediator.Request<GetTenantsForProjectBffRequest, GetTenantsForProjectBffResponse>(request, cancellationToken);
    }
}
