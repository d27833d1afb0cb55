/*
 * Deletes a lifecycle on HTTP DELETE by sending the bound command through the mediator's Do path
 * and returning the handler's DeleteLifecycleResponse as the body unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    public class DeleteLifecycleController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteLifecycleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The {id} segment is a route value the command can bind from; this method does no id
        /// check of its own, so missing or unknown ids are left to the handler.
        /// </summary>
        [HttpDelete("lifecycles/{id}")]
        public async Task<DeleteLifecycleResponse> DeleteLifecycle(DeleteLifecycleCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<DeleteLifecycleCommand, DeleteLifecycleResponse>(command, cancellationToken);
        }
    }
}
