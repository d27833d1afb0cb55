/*
 * Returns one scheduled task's successful activity log as a downloadable plain-text file for
 * administrators, using the name mapping from ScheduledTaskDetailsResponder.
 */
using System.Text;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Logging;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ScheduledTaskRawDetailsResponder : CustomActionResponder<ScheduledTaskRawDetailsResponder>
    {
        readonly IServerLogStorage storage;

        public ScheduledTaskRawDetailsResponder(IServerLogStorage storage)
        {
            this.storage = storage;
        }

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override Nancy.Response Execute()
        {
            // The name comes from the route parameters rather than a registered parameter, and a
            // blank name is rejected as not found.
            var name = (string)Parameters.name;
            if (string.IsNullOrWhiteSpace(name))
                throw new ResourceNotFoundException();

            var octopusTaskId = ScheduledTaskDetailsResponder.GetLogNameFromTaskName(name);

            // Unlike the JSON endpoint, this one always includes verbose entries and applies no
            // tail limit.
            var taskLog = storage.GetLogs(octopusTaskId, TaskState.Success, new ActivityLogOptions
            {
                IncludeDetails = true,
                IncludeVerbose = true,
                MaxEntriesPerNode = int.MaxValue
            });


            var textContent = new StringBuilder();
            // Each log is rendered by ActivityLogTextFormatter and ends with a line break.
            foreach (var taskLogEntry in taskLog)
            {
                textContent.AppendLine(ActivityLogTextFormatter.Render(taskLogEntry));
            }

            // The download name comes from the task name, so ProcessSubscriptions is saved as
            // ProcessSubscriptions.log.txt.
            return Response.AsText(textContent.ToString()).RequestFileToBeSavedAs(name + ".log.txt").WithStatusCode(HttpStatusCode.OK);
        }
    }
}
