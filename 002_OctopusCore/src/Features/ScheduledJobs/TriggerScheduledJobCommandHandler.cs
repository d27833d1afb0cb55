/*
 * Runs one scheduled job immediately on request, after checking create rights on the scheduler
 * state. It looks the job up by the requested task and then awaits the job runner.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScheduledJobs;

public class TriggerScheduledJobCommandHandler(IScheduler scheduler, IJobRunner jobRunner, IAccessChecker<SchedulerState> schedulerStateAccessChecker)
    : IHandleCommand<TriggerScheduledJobCommand, TriggerScheduledJobResponse>
{
    public async Task<TriggerScheduledJobResponse> Handle(TriggerScheduledJobCommand request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // Triggering a run requires create rights, not update rights.
        schedulerStateAccessChecker.AssertCanCreate(new SchedulerState());

        var job = scheduler.GetJob(request.Task);

        // CancellationToken.None means cancelling the request does not cancel a job that has
        // started.
        await jobRunner.Run(job, CancellationToken.None);

        // The reply uses the name from the job the scheduler returned, not the raw request value.
        return new TriggerScheduledJobResponse($"The job {job.Name} has been run.");
    }
}
