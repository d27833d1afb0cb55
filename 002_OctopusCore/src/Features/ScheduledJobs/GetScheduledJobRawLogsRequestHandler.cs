/*
 * Builds a plain-text dump of every log for one scheduled job. Each activity-log node from the
 * retriever is rendered to text and appended as its own line.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Model.Logging;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScheduledJobs
{
    public class GetScheduledJobRawLogsRequestHandler : IHandleRequest<GetScheduledJobRawLogsRequest, GetScheduledJobRawLogsResponse>
    {
        readonly ISystemTaskLogsRetriever logsRetriever;

        public GetScheduledJobRawLogsRequestHandler(ISystemTaskLogsRetriever logsRetriever)
        {
            this.logsRetriever = logsRetriever;
        }

        public async Task<GetScheduledJobRawLogsResponse> Handle(GetScheduledJobRawLogsRequest request, CancellationToken cancellationToken)
        {
            // Only makes the method asynchronous; the retrieval and formatting below are
            // synchronous.
            await Task.CompletedTask;

            var logs = logsRetriever.GetAllTaskLogs(request.Name);
            var logText = new StringBuilder();

            // Nodes are rendered in the order the retriever yields them; no logs gives an empty
            // string.
            foreach (var node in logs)
            {
                logText.AppendLine(ActivityLogTextFormatter.Render(node));
            }

            return new GetScheduledJobRawLogsResponse(logText.ToString());
        }
    }
}
