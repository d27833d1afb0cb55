/*
 * Looks up one artifact for GET artifacts/{id} by sending the bound GetArtifactByIdRequest through
 * the mediator's Request path.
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
    public class GetArtifactByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetArtifactByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("artifacts/{id}")]
        public async Task<ArtifactResource> GetArtifactById(GetArtifactByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The response wraps the resource, and only its Artifact property goes back to the
            // client.
            return response.Artifact;
        }
    }
}
