/*
 * Creates a subscription by sending the bound command through the mediator. It answers 201 Created
 * with the new resource, so the client gets the body and a Location header pointing at it.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Subscriptions
{
    public class CreateSubscriptionController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateSubscriptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("subscriptions")]
        public async Task<CreatedResult<SubscriptionResource>> CreateSubscription(CreateSubscriptionCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateSubscriptionCommand, CreateSubscriptionResponse>(command, cancellationToken);
            // The resource's Self link string is used directly as the Location value, with no
            // Url.Content resolution.
            return Created(response.Subscription.Links["Self"].ToString(), response.Subscription);
        }
    }
}
