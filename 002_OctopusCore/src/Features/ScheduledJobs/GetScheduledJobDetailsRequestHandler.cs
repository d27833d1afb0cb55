/*
 * Answers a request for one scheduled job's details by fetching its task logs through the logs
 * retriever. It returns the first log as the activity log together with a "Raw" link that points
 * at the scheduler's raw-log route for the same job name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs
{
    internal class GetScheduledJobDetailsRequestHandler : IHandleRequest<GetScheduledJobDetailsRequest, GetScheduledJobDetailsResponse>
    {
        readonly ISystemTaskLogsRetriever logsRetriever;

        public GetScheduledJobDetailsRequestHandler(ISystemTaskLogsRetriever logsRetriever)
        {
            this.logsRetriever = logsRetriever;
        }

        public async Task<GetScheduledJobDetailsResponse> Handle(GetScheduledJobDetailsRequest request, CancellationToken cancellationToken)
        {
            // Only makes the method asynchronous; all of the work below runs synchronously.
            await Task.CompletedTask;

            // Name, verbose flag and tail count are handed straight to the retriever.
            var logs = logsRetriever.GetTaskLogs(request.Name, request.Verbose, request.Tail);

            // Only the first log is kept, and it is null when none came back.
            return new GetScheduledJobDetailsResponse(
                new ScheduledTaskDetailsResource
                {
                    ActivityLog = logs.FirstOrDefault(),
                    Links = new LinkCollection()
                        .Add("Raw", UrlTemplate.Resolve(Route.Api.ForSystem().Scheduler.Raw, new { name = request.Name }))
                });
        }
    }
}
