/*
 * Lists channels over two GET routes that share the name GetChannels and differ in their request
 * type. The obsolete top-level route takes a V1 request whose Ids can be given comma-delimited.
 * The project-scoped route takes a V2 request and has a data-version cache attribute keyed to
 * Channel. Both return the mediator's channel collection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Channels
{
    public class GetChannelsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetChannelsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This obsolete route has no cache attribute. The comma-delimited binder is pointed at
        /// GetChannelsRequestV1.Ids.
        /// </summary>
        [Obsolete("This endpoint is being deprecated in favour of searching for channels from a project context. e.g. /api/projects/Project-1/channels")]
        [HttpGet("channels")]
        public async Task<ResourceCollection<ChannelResource>> GetChannels([StringDelimitedByCommaSupportEnabled(nameof(GetChannelsRequestV1.Ids))] GetChannelsRequestV1 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            return response.Channels;
        }

        /// <summary>
        /// This route has the Channel data-version cache attribute. It has no comma-delimited
        /// binder, so the V2 request binds by default rules, with projectId taken from the route.
        /// </summary>
        [HttpGet("projects/{projectId}/channels")]
        [DataVersionCacheEnabled(typeof(Channel))]
        public async Task<ResourceCollection<ChannelResource>> GetChannels(GetChannelsRequestV2 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Channels;
        }
    }
}
