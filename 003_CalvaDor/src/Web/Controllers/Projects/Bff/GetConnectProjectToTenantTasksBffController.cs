/*
 * Fetches the tenant connection task details for the project in the route by passing the bound
 * request to the mediator and returning its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetConnectProjectToTenantTasksBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetConnectProjectToTenantTasksBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The connection-task segment sits under the same projects/{projectId}/tenants path that
        /// StartBulkProjectTenantConnectionsBffController uses for its PUT.
        /// </summary>
        [HttpGet("projects/{projectId}/tenants/connection-task")]
        public async Task<GetConnectProjectToTenantTasksBffResponse> GetConnectProjectToTenantTasksBff(GetConnectProjectToTenantTasksBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetConnectProjectToTenantTasksBffRequest, GetConnectProjectToTenantTasksBffResponse>(request, cancellationToken);
    }
}
