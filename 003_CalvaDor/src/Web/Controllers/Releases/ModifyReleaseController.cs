/*
 * Modifies a release through PUT and returns the updated ReleaseResource, unwrapped from the
 * mediator's result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class ModifyReleaseController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyReleaseController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("releases/{id}")]
        public async Task<ReleaseResource> ModifyRelease(ModifyReleaseCommand command, CancellationToken cancellationToken)
        {
            // The route id reaches the handler inside the command, and the Release is returned
            // directly with no created result or location, since an existing release is being
            // changed.
            var result = await mediator.Do(command, cancellationToken);
            return result.Release;
        }
    }
}
