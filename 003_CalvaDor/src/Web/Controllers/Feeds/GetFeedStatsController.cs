/*
 * Reports built-in feed statistics, sending the bound GetFeedStatsRequest through the mediator and
 * returning the BuiltInFeedStatsResource from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class GetFeedStatsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetFeedStatsController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// The literal stats segment wins over the {id} parameter of GET feeds/{id}, since ASP.NET
        /// Core attribute routing ranks literal segments ahead of parameters.
        /// </summary>
        [HttpGet("feeds/stats")]
        public async Task<BuiltInFeedStatsResource> GetFeedStats(
            GetFeedStatsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetFeedStatsRequest, GetFeedStatsResponse>(request, cancellationToken);
            return response.BuiltInFeedStats;
        }
    }
}
