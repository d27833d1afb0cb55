/*
 * Reads a server task's activity log. It loads the task by id and builds ActivityLogOptions from
 * the request's verbose flag, tail count and ranges string. The details reader then produces the
 * log element returned in the response. ParseRanges turns the pipe-separated ranges string into
 * correlation-id ranges.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetServerTaskDetailsRequestHandler : IHandleRequest<GetServerTaskDetailsRequest, GetServerTaskDetailsResponse>
    {
        private readonly ITaskDetailsReader detailsReader;
        private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public GetServerTaskDetailsRequestHandler(
            ITaskDetailsReader detailsReader,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.detailsReader = detailsReader;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        // Shaped like this: "f2b62210f2c0dab773e72e1bfb134f85:2856:6|6b9d..."
        private static List<ActivityLogOptionsRange> ParseRanges(string ranges)
        {
            var list = new List<ActivityLogOptionsRange>();
            // Each "|"-separated segment is parsed on its own, so one bad segment does not stop
            // the rest.
            foreach (var range in ranges.Split("|"))
            {
                var buffer = range.Split(':');
                // A segment needs exactly three ":"-separated parts. Any other count is skipped
                // silently.
                if (buffer.Length == 3)
                {
                    var id = buffer[0];
                    // Both numbers are parsed with the invariant culture, and a segment is dropped
                    // if either fails. For example, "abc:10:20" gives id abc, start 10 and end 20,
                    // while "abc:x:20" is dropped.
                    if (int.TryParse(buffer[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var start) && 
                        int.TryParse(buffer[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var end))
                    {
                        list.Add(new ActivityLogOptionsRange(new CorrelationId(id), start, end));
                    }
                }
            }

            return list;
        }

        public async Task<GetServerTaskDetailsResponse> Handle(GetServerTaskDetailsRequest request, CancellationToken cancellationToken)
        {
            // Id is nullable, and its Value is used directly.
            var task = await serverTaskDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            // Tail caps the entries read per node, and Verbose controls whether verbose entries
            // are included.
            var readRequest = new ActivityLogOptions
            {
                IncludeVerbose = request.Verbose,
                MaxEntriesPerNode = request.Tail,
                Ranges = ParseRanges(request.Ranges)
            };
            // The resource creator is passed along so that the reader can build task resources
            // itself.
            var activityLogElement = await detailsReader.Read(task, taskResourceFromServerTaskCreator, readRequest, cancellationToken);
            return new GetServerTaskDetailsResponse(
                activityLogElement);
        }
    }
}
