/*
 * Updates a subscription: the command is bound from the PUT request and sent through the mediator.
 * The updated Subscription in the response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Subscriptions
{
    public class ModifySubscriptionController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifySubscriptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("subscriptions/{id}")]
        public async Task<SubscriptionResource> ModifySubscription(ModifySubscriptionCommand command, CancellationToken cancellationToken)
        {
            // Do is used for the commands that create, modify or delete, while the read actions in
            // these controllers use Request.
            var response = await mediator.Do<ModifySubscriptionCommand, ModifySubscriptionResponse>(command, cancellationToken);
            return response.Subscription;
        }
    }
}
