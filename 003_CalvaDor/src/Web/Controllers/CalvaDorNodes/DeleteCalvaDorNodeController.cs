/*
 * Exposes an HTTP DELETE endpoint for a CalvaDor node. It hands the bound command to the
 * mediator's Do path and returns the delete response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CalvaDorNodes
{
    public class DeleteCalvaDorNodeController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public DeleteCalvaDorNodeController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("calvadornodes/{id}")]
        public async Task<DeleteCalvaDorNodeResponse> DeleteCalvaDorNode(DeleteCalvaDorNodeCommand command, CancellationToken cancellationToken)
        {
            // Do is the mediator call these controllers use for commands, while reads go through
            // Request. The response object itself becomes the HTTP body.
            return await mediator.Do<DeleteCalvaDorNodeCommand, DeleteCalvaDorNodeResponse>(command, cancellationToken);
        }
    }
}
