/*
 * Returns subscriptions matching the bound request, sent through the mediator, as a
 * ResourceCollection. The /all route gives a bare array instead.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Subscriptions
{
    public class GetSubscriptionsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetSubscriptionsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("subscriptions")]
        public async Task<ResourceCollection<SubscriptionResource>> GetSubscriptions(
            [StringDelimitedByCommaSupportEnabled(nameof(GetSubscriptionsRequest.Ids))] GetSubscriptionsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetSubscriptionsRequest, GetSubscriptionsResponse>(request, cancellationToken);
            return response.Subscriptions;
        }
    }
}
