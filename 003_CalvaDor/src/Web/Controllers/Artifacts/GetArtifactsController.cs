/*
 * Lists artifacts for GET artifacts by sending GetArtifactsRequest through the mediator and
 * returning the ResourceCollection held in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Artifacts
{
    public class GetArtifactsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetArtifactsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The binder attribute names the request's Ids property for comma-delimited support, so
        /// one Ids value can carry several ids separated by commas.
        /// </summary>
        [HttpGet("artifacts")]
        public async Task<ResourceCollection<ArtifactResource>> GetArtifacts([StringDelimitedByCommaSupportEnabled("Ids")] GetArtifactsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            // Only the collection is returned; the response wrapper itself never reaches the
            // client.
            return response.Artifacts;
        }
    }
}
