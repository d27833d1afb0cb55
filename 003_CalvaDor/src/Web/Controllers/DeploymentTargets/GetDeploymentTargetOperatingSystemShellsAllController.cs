/*
 * Returns the names of the shells known across deployment target operating systems. It asks the
 * mediator and unwraps the Names list from the response.
 */
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Caching.DataVersion;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.DeploymentTargets
{
    public class GetDeploymentTargetOperatingSystemShellsAllController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDeploymentTargetOperatingSystemShellsAllController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The DataVersionCacheEnabled attribute is given the DeploymentTarget model type. What it
        /// caches and when it refreshes are decided by the attribute, not by this method.
        /// </summary>
        [DataVersionCacheEnabled(typeof(DeploymentTarget))]
        [HttpGet("machines/operatingsystem/shells/all")]
        public async Task<IList<string>> GetDeploymentTargetOperatingSystemShellsAll(
            GetDeploymentTargetOperatingSystemShellsAllRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetDeploymentTargetOperatingSystemShellsAllRequest, GetDeploymentTargetOperatingSystemShellsAllResponse>(request, cancellationToken);
            // The ! only silences the nullable warning, so a null response would still throw here.
            return response!.Names;
        }
    }
}
