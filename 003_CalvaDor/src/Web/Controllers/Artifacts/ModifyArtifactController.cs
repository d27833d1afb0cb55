/*
 * Updates an artifact resource on PUT artifacts/{id} through the mediator's Do path and returns
 * the updated ArtifactResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Artifacts
{
    public class ModifyArtifactController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyArtifactController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("artifacts/{id}")]
        public async Task<ArtifactResource> ModifyArtifact(ModifyArtifactCommand command, CancellationToken cancellationToken)
        {
            // File content is not handled here; the artifacts/{id}/content route has its own PUT.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
