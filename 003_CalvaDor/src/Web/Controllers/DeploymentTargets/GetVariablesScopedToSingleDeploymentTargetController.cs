/*
 * Returns details of variables scoped to exactly one deployment target. It passes the bound
 * request to the mediator and hands back the response unchanged.
 */
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.DeploymentTargets
{
    public class GetVariablesScopedToSingleDeploymentTargetController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetVariablesScopedToSingleDeploymentTargetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route constraint limits this action to ids of the form Machines- followed by digits.
        /// For example, Machines-12 matches, while Workers-3 does not select this action.
        /// </summary>
        [HttpGet("machines/{machineId:regex(Machines-\\d+)}/singlyScopedVariableDetails")]
        public async Task<GetVariablesScopedToSingleDeploymentTargetResponse> GetVariablesScopedToSingleDeploymentTarget(
            GetVariablesScopedToSingleDeploymentTargetRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetVariablesScopedToSingleDeploymentTargetRequest, GetVariablesScopedToSingleDeploymentTargetResponse>(request, cancellationToken);
            return response;
        }
    }
}
