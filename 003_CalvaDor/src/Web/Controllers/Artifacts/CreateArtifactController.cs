/*
 * Creates an artifact on POST artifacts by sending CreateArtifactCommand through the mediator's Do
 * path, then answers 201 Created with the ArtifactResource from the response.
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
    public class CreateArtifactController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateArtifactController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("artifacts")]
        public async Task<CreatedResult<ArtifactResource>> CreateArtifact(CreateArtifactCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The Location header reuses the resource's own Self link rather than a path built
            // here, so it matches the link the handler produced; the same resource is the body.
            return new CreatedResult<ArtifactResource>(response.ArtifactResource.Links["Self"].ToString(), response.ArtifactResource);
        }
    }
}
