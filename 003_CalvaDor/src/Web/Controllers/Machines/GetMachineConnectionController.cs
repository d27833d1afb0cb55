/*
 * Serves a GET for one machine's connection status. Model binding builds the request object, the
 * mediator answers it, and only the MachineConnectionStatus of the reply is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Machines
{
    public class GetMachineConnectionController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetMachineConnectionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("machines/{id}/connection")]
        public async Task<Core.Resources.MachineConnectionStatus> GetMachineConnection(GetMachineConnectionRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetMachineConnectionRequest, GetMachineConnectionResponse>(request, cancellationToken)).MachineConnectionStatus;
    }
}
