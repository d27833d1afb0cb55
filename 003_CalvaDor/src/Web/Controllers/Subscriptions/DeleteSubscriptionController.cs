/*
 * Deletes the subscription named by the {id} route value by sending the bound command through the
 * mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Subscriptions
{
    public class DeleteSubscriptionController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteSubscriptionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("subscriptions/{id}")]
        public async Task<DeleteSubscriptionResponse> DeleteSubscription(DeleteSubscriptionCommand command, CancellationToken cancellationToken)
        {
            // The handler's response object is passed back as the body rather than discarded, so
            // the client sees whatever the handler reports.
            return await mediator.Do<DeleteSubscriptionCommand, DeleteSubscriptionResponse>(command, cancellationToken);
        }
    }
}
