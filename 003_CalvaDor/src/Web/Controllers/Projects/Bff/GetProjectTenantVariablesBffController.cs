/*
 * Serves tenant variables for the project given by projectId, forwarding the bound request to the
 * mediator and returning its response without change.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetProjectTenantVariablesBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetProjectTenantVariablesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route segment is tenantvariables with no hyphen, unlike sibling routes such as
        /// tenant-connected-environments.
        /// </summary>
        [HttpGet("projects/{projectId}/tenantvariables")]
        public async Task<GetProjectTenantVariablesBffResponse> GetProjectTenantVariablesBff(GetProjectTenantVariablesBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetProjectTenantVariablesBffRequest, GetProjectTenantVariablesBffResponse>(request, cancellationToken);
    }
}
