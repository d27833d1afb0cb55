/*
 * Updates a lifecycle on HTTP PUT by sending the bound command through the mediator's Do path and
 * returning the response's LifecycleResource, so the caller gets the lifecycle as the handler left
 * it.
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
    public class ModifyLifecycleController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyLifecycleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This method does not check that the {id} segment matches the command's contents; any
        /// such check is left to binding or the handler.
        /// </summary>
        [HttpPut("lifecycles/{id}")]
        public async Task<LifecycleResource> ModifyLifecycle(ModifyLifecycleCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyLifecycleCommand, ModifyLifecycleResponse>(command, cancellationToken);
            return response.LifecycleResource;
        }
    }
}
