/*
 * Handles a command to disable one scheduled job, or the whole scheduler when the command's task
 * is null. It checks update rights on the scheduler state and starts a pause on the blocking
 * coordinator under a fresh key. Inside a unit of work, it publishes a configuration-modified
 * event that carries that key and the flag false. It then waits for the pause. When the pause
 * returns Pulsed the reply says the change has been made; in every other case it says the change
 * will be made.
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

public class DisableScheduledJobCommandHandler(
    IUnitOfWorkExecutor unitOfWorkExecutor,
    IAccessChecker<SchedulerState> schedulerStateAccessChecker,
    IBlockingThreadCoordinator coordinator)
    : IHandleCommand<DisableScheduledJobCommand, DisableScheduledJobResponse>
{
    /// <summary>
    /// Upper bound on how long a handler waits for the coordinator; the enable handler reuses this
    /// value.
    /// </summary>
    public static readonly TimeSpan CoordinatorPauseTime = TimeSpan.FromSeconds(90);

    public async Task<DisableScheduledJobResponse> Handle(DisableScheduledJobCommand request, CancellationToken cancellationToken)
    {
        schedulerStateAccessChecker.AssertCanUpdate(new SchedulerState());

        // A new key per call keeps concurrent requests from sharing a pause; the "N" format gives
        // 32 hex digits without hyphens.
        var coordinatorKey = Guid.NewGuid().ToString("N");
        // The pause is started before the event is published, so it is already waiting by the time
        // the event, which carries the key, is handled.
        var coordinatorPauseTask = coordinator.Pause(coordinatorKey, CoordinatorPauseTime, cancellationToken);

        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
        {
            var @event = new SchedulerConfigurationModifiedEvent(request.Task, false, coordinatorKey);
            await mediator.Publish(@event, ct);
        }, cancellationToken);

        var response = await coordinatorPauseTask;
        if (response == BlockingThreadCoordinatorResult.Pulsed)
        {
            return request.Task == null
                ? new DisableScheduledJobResponse("The scheduler has been disabled.")
                : new DisableScheduledJobResponse($"The job {request.Task} has been disabled.");
        }

        return request.Task == null
            ? new DisableScheduledJobResponse("The scheduler will be disabled.")
            : new DisableScheduledJobResponse($"The job {request.Task} will be disabled.");
    }
}
