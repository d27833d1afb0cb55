/*
 * Reacts to a support-request-created event by asking the task service to start a task for that
 * request's id, passing the cancellation token through.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.SupportRequests.Events;

namespace Octopus.Core.Features.SupportRequests.Rules.WhenASupportRequestIsCreated
{
    public class StartSupportRequestUploadTask : IHandleEvent<SupportRequestCreatedEvent>
    {
        private readonly ISendSupportRequestTaskService taskService;

        public StartSupportRequestUploadTask(ISendSupportRequestTaskService taskService)
        {
            this.taskService = taskService;
        }

        public async Task Handle(SupportRequestCreatedEvent e, CancellationToken cancellationToken)
        {
            await taskService.StartTask(e.SupportRequestId, cancellationToken);
        }
    }
}
