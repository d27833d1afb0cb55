/*
 * Returns every subscription in the space as a plain array: the request goes to the mediator, and
 * only the Subscriptions array is passed back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Subscriptions
{
    public class GetAllSubscriptionsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllSubscriptionsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal segment "all" keeps this route apart from subscriptions/{id}, since ASP.NET
        /// Core routing prefers literal segments over parameters.
        /// </summary>
        [HttpGet("subscriptions/all")]
        public async Task<SubscriptionResource[]> GetAllSubscriptions(GetAllSubscriptionsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetAllSubscriptionsRequest, GetAllSubscriptionsResponse>(request, cancellationToken);
            return response.Subscriptions;
        }
    }
}
