/*
 * Returns every channel in the space as an array, taken from the mediator response. The route
 * carries a data-version cache attribute keyed to the Channel model, and the request's Ids
 * property is marked for the comma-delimited binder.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Channels
{
    public class GetAllChannelsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllChannelsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The cache attribute uses typeof(Channel). The binder attribute refers to
        /// GetAllChannelsRequest.Ids through nameof, so it tracks that property if it is renamed.
        /// </summary>
        [HttpGet("channels/all")]
        [DataVersionCacheEnabled(typeof(Channel))]
        public async Task<ChannelResource[]> GetAllChannels([StringDelimitedByCommaSupportEnabled(nameof(GetAllChannelsRequest.Ids))] GetAllChannelsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Channels;
        }
    }
}
