/*
 * Starts bulk connection of a project to tenants. A PUT on the project's tenants path sends the
 * bound command to the mediator and returns its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class StartBulkProjectTenantConnectionsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public StartBulkProjectTenantConnectionsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Dispatched with Do, as the other commands here are, while
        /// GetConnectProjectToTenantTasksBffController serves a GET under the same tenants path.
        /// </summary>
        [HttpPut("projects/{projectId}/tenants")]
        public async Task<StartBulkProjectTenantConnectionsBffResponse> StartBulkProjectTenantConnectionsBff(StartBulkProjectTenantConnectionsBffCommand command, CancellationToken cancellationToken)
            => await mediator.Do<StartBulkProjectTenantConnectionsBffCommand, StartBulkProjectTenantConnectionsBffResponse>(command, cancellationToken);
    }
}
