/*
 * Returns the environments connected to a tenanted project, identified by projectId in the route.
 * The request is forwarded to the mediator and the response is returned as it is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetConnectedEnvironmentsForTenantedProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetConnectedEnvironmentsForTenantedProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// No request properties are marked for comma-delimited input here, so the request binds by
        /// the default rules only.
        /// </summary>
        [HttpGet("projects/{projectId}/tenant-connected-environments")]
        public async Task<GetConnectedEnvironmentsForTenantedProjectBffResponse> GetConnectedEnvironmentsForTenantedProjectBff(GetConnectedEnvironmentsForTenantedProjectBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetConnectedEnvironmentsForTenantedProjectBffRequest, GetConnectedEnvironmentsForTenantedProjectBffResponse>(request, cancellationToken);
    }
}
