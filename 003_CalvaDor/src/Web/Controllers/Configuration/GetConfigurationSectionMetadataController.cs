/*
 * Serves GET configuration/{id}/metadata and returns a section's Metadata. The PUT on
 * configuration/{id}/values names this endpoint in its Swagger description as the place to learn
 * the data structure that body must follow.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.MessageContracts;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Metadata;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration
{
    public class GetConfigurationSectionMetadataController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetConfigurationSectionMetadataController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/{id}/metadata")]
        public async Task<Metadata> GetConfigurationSectionMetadata(GetConfigurationSectionMetadataRequest request, CancellationToken cancellationToken)
        {
            // Only the Resource is passed back, so the Metadata itself is the response body, not
            // the mediator's response wrapper.
            return (await mediator.Request(request, cancellationToken)).Resource;
        }
    }
}
