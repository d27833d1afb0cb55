/*
 * Serves GET deploymentfreezes/overview, binding query values into a
 * GetDeploymentFreezeOverviewBffRequest and returning the mediator's response. The endpoint is
 * hidden from the API explorer.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.DeploymentFreeze.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetDeploymentFreezeOverviewBffController(IMediator mediator) : SystemScopedBffController
    {
        [HttpGet("deploymentfreezes/overview")]
        public async Task<GetDeploymentFreezeOverviewBffResponse> GetDeploymentFreezeOverviewBff(
            [FromQuery]
            [StringDelimitedByCommaSupportEnabled(nameof(GetDeploymentFreezeOverviewBffRequest.FilterByProjects), nameof(GetDeploymentFreezeOverviewBffRequest.FilterByTenants), nameof(GetDeploymentFreezeOverviewBffRequest.FilterByEnvironments))]
            GetDeploymentFreezeOverviewBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
