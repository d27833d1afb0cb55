/*
 * Creates a lifecycle from a POST: the command goes through the mediator's Do path, and the
 * created LifecycleResource is returned with a location built from its own "Self" link.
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
    public class CreateLifecycleController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateLifecycleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("lifecycles")]
        public async Task<CreatedResult<LifecycleResource>> CreateLifecycle(CreateLifecycleCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateLifecycleCommand, CreateLifecycleResponse>(command, cancellationToken);
            // Url.Content turns an app-relative "~/" path into a path under the application base,
            // so the location follows the link the handler put on the resource rather than a route
            // rebuilt here.
            return this.Created<LifecycleResource>(Url.Content(response.LifecycleResource.Links["Self"].ToString()), response.LifecycleResource);
        }
    }
}
