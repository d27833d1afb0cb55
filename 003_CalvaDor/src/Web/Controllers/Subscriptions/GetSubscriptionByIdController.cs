/*
 * Looks up one subscription by the {id} route value through the mediator and returns the
 * Subscription from the response as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Subscriptions
{
    public class GetSubscriptionByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetSubscriptionByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("subscriptions/{id}")]
        public async Task<SubscriptionResource> GetSubscriptionById(GetSubscriptionByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetSubscriptionByIdRequest, GetSubscriptionByIdResponse>(request, cancellationToken);
            // No check is made here; what an unknown id yields is left to the handler.
            return response.Subscription;
        }
    }
}
