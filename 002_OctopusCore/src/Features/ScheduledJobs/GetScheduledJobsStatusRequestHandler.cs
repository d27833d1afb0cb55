/*
 * Reports whether the scheduler is running and the name and enabled flag of each of its jobs,
 * after checking that the caller may view the scheduler state.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Server;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScheduledJobs;

public class GetScheduledJobsStatusRequestHandler(IScheduler scheduler, IAccessChecker<SchedulerState> schedulerStateAccessChecker)
    : IHandleRequest<GetScheduledJobsStatusRequest, GetScheduledJobsStatusResponse>
{
    public async Task<GetScheduledJobsStatusResponse> Handle(GetScheduledJobsStatusRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The view check runs before the scheduler is read, so a caller without that right gets no
        // job data.
        schedulerStateAccessChecker.AssertCanView(new SchedulerState());
        // ToArray takes a snapshot of the jobs at this moment, so the response does not enumerate
        // the scheduler lazily later.
        var statusResource = scheduler.AllJobs().Select(task => new ScheduledTaskStatusResource { Name = task.Name, IsEnabled = task.IsEnabled })
            .ToArray();
        return new GetScheduledJobsStatusResponse(new SchedulerStatusResource { IsRunning = scheduler.IsRunning, TaskStatus = statusResource });
    }
}
