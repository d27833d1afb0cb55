/*
 * Returns machine role strings on two GET routes that send the same request type and get the same
 * response type from the mediator: the legacy route returns only the MachineRoles collection and
 * the /v1 route returns the whole GetAllMachineRolesResponse. Both actions are marked
 * DataVersionCacheEnabled for the DeploymentTarget model type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachineRoles.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MachineRoles
{
    public class GetAllMachineRolesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllMachineRolesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("machineroles/all")] // the "legacy-ness" of this is because we're changing the return type, i.e. will be breaking if called by an old client.
        [DataVersionCacheEnabled(typeof(DeploymentTarget))]
        public async Task<IReadOnlyCollection<string>> GetAllMachineRoles_Legacy(GetAllMachineRolesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetAllMachineRolesRequest, GetAllMachineRolesResponse>(request, cancellationToken);
            // The body is the bare string collection; nothing else on the response is sent.
            return response.MachineRoles;
        }

        /// <summary>
        /// The literal "all/v1" is its own template, separate from machineroles/all, so old and new
        /// clients are routed apart by path alone.
        /// </summary>
        [HttpGet("machineroles/all/v1")]
        [DataVersionCacheEnabled(typeof(DeploymentTarget))]
        public async Task<GetAllMachineRolesResponse> GetAllMachineRoles(GetAllMachineRolesRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetAllMachineRolesRequest, GetAllMachineRolesResponse>(request, cancellationToken);
        }
    }
}
