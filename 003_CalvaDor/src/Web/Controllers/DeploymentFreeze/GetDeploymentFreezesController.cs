/*
 * Serves GET deploymentfreezes, binding the query string into a GetDeploymentFreezesRequest and
 * returning the mediator's response as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.DeploymentFreeze
{
    public class GetDeploymentFreezesController(IMediator mediator) : SystemScopedApiController
    {
        [HttpGet("deploymentfreezes")]
        public async Task<GetDeploymentFreezesResponse> GetDeploymentFreezes(
            [FromQuery]
            [StringDelimitedByCommaSupportEnabled(
                nameof(GetDeploymentFreezesRequest.Ids),
                nameof(GetDeploymentFreezesRequest.ProjectIds),
                nameof(GetDeploymentFreezesRequest.TenantIds),
                nameof(GetDeploymentFreezesRequest.EnvironmentIds))]
            GetDeploymentFreezesRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
