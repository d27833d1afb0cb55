/*
 * Serves a single channel in two ways. The obsolete top-level route skips the mediator, loads the
 * Channel document straight from a read-only store and maps it to a resource through the creator.
 * The project-scoped route sends the bound V2 request to the mediator and unwraps the channel. All
 * three dependencies are injected, but each route uses only its own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Channels
{
    public class GetChannelByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Used only by the obsolete route to turn a stored Channel into a ChannelResource.
        /// </summary>
        readonly ICreateChannelResourceFromChannel channelResourceCreator;
        readonly IMediator mediator;
        /// <summary>
        /// A read-only store keyed by string id. Only the obsolete route reads from it.
        /// </summary>
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;

        public GetChannelByIdController(IMediator mediator,
                                        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                                        ICreateChannelResourceFromChannel channelResourceCreator)
        {
            this.mediator = mediator;
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
        }

        /// <summary>
        /// The Swagger annotations give this route the summary and operation id "getChannelById".
        /// The id comes in as a plain string, not as a bound request object.
        /// </summary>
        [Obsolete("Requests for channels should now go via the Project")]
        [HttpGet("channels/{id}")]
        [SwaggerOperation(
            Summary = "Get a Channel by ID",
            OperationId = "getChannelById")]
        public async Task<ChannelResource> Get([SwaggerParameter("ID of the Channel to load")] string id, CancellationToken cancellationToken)
        {
            var document = await channelDocumentStore.GetAsync(id, cancellationToken);
            // The loaded document goes straight to the creator, so any handling of a missing
            // channel depends on what GetAsync and Create do.
            return await channelResourceCreator.Create(document, cancellationToken);
        }

        /// <summary>
        /// The newer path goes through the mediator with projectId and id taken from the route.
        /// </summary>
        [HttpGet("projects/{projectId}/channels/{id}")]
        public async Task<ChannelResource> GetChannelById(GetChannelByIdRequestV2 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Channel;
        }
    }
}
