/*
 * Handles a command to enable one scheduled job, or the whole scheduler when the command's task is
 * null. It follows the disable handler step by step: an update-rights check, a coordinator pause
 * under a new key for the shared 90-second limit, and then a configuration-modified event
 * published inside a unit of work with the flag true and the key. When the awaited pause returns
 * Pulsed, the reply uses "has been enabled"; any other result gives "will be enabled".
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Server;
using Octopus.Core.Orchestration;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScheduledJobs;

public class EnableScheduledJobCommandHandler(
    IUnitOfWorkExecutor unitOfWorkExecutor,
    IAccessChecker<SchedulerState> schedulerStateAccessChecker,
    IBlockingThreadCoordinator coordinator
) : IHandleCommand<EnableScheduledJobCommand, EnableScheduledJobResponse>
{
    public async Task<EnableScheduledJobResponse> Handle(EnableScheduledJobCommand request, CancellationToken cancellationToken)
    {
        schedulerStateAccessChecker.AssertCanUpdate(new SchedulerState());

        var coordinatorKey = Guid.NewGuid().ToString("N");
        // The pause starts before publishing so that it is already waiting when the keyed event is
        // handled.
        var coordinatorPauseTask = coordinator.Pause(coordinatorKey, DisableScheduledJobCommandHandler.CoordinatorPauseTime, cancellationToken);

        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
        {
            var @event = new SchedulerConfigurationModifiedEvent(request.Task, true, coordinatorKey);
            await mediator.Publish(@event, ct);
        }, cancellationToken);

        var response = await coordinatorPauseTask;
        if (response == BlockingThreadCoordinatorResult.Pulsed)
        {
            return request.Task == null
                ? new EnableScheduledJobResponse("The scheduler has been enabled.")
                : new EnableScheduledJobResponse($"The job {request.Task} has been enabled.");
        }

        return request.Task == null
            ? new EnableScheduledJobResponse("The scheduler will be enabled.")
            : new EnableScheduledJobResponse($"The job {request.Task} will be enabled.");
    }
}
