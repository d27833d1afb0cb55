/*
 * Serves administrators a JSON view of one scheduled task's successful activity log.
 * ExecuteRegistered reads the required name and the optional verbose and tail query values.
 * LoadDetails maps the name to a log identifier through GetLogNameFromTaskName and fetches the
 * logs from IServerLogStorage. The result carries a Raw link to a plain-text download of the same
 * log. GetLogNameFromTaskName is internal and static so that ScheduledTaskRawDetailsResponder uses
 * the same name mapping.
 */
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Logging;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ScheduledTaskDetailsResponder : CustomActionResponder<ScheduledTaskDetailsResponder>
    {
        readonly IServerLogStorage storage;
        readonly SchedulerRoutes schedulerRoutes;

        public ScheduledTaskDetailsResponder(IServerLogStorage storage, SchedulerRoutes schedulerRoutes)
        {
            this.storage = storage;
            this.schedulerRoutes = schedulerRoutes;
        }

        /// <summary>
        /// The parameter is declared required, and the whitespace check in ExecuteRegistered still
        /// turns a blank value into a not-found response.
        /// </summary>
        static readonly ParameterProperty<string> nameParameter = RegisterParameter<string>("name", "Name of the task", isRequired: true);

        static readonly OctopusJsonRegistration<ScheduledTaskDetailsResource> resourceResponse = RegisterReturnedResponse<ScheduledTaskDetailsResource>(HttpStatusCode.OK);

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            var name = nameParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(name))
                throw new ResourceNotFoundException();

            // By default verbose entries are excluded and the tail is effectively unlimited,
            // because int.MaxValue is passed as the per-node entry cap.
            var includeVerbose = false;
            var tail = int.MaxValue;

            // Query values are dynamic, so the explicit casts convert them, and each one is read
            // only when it is present in the query string.
            if (Request.Query.verbose.HasValue)
                includeVerbose = (bool)Request.Query.verbose;

            if (Request.Query.tail.HasValue)
                tail = (int)Request.Query.tail;

            var scheduledTask = LoadDetails(name, includeVerbose, tail);
            return resourceResponse.ReturnOctopusJson(this, scheduledTask);
        }

        protected ScheduledTaskDetailsResource LoadDetails(string name, bool includeVerboseOutput, int tail)
        {
            var octopusTaskId = GetLogNameFromTaskName(name);

            // Only logs recorded with TaskState.Success are requested, and tail becomes
            // MaxEntriesPerNode, so tail=20 caps each node at 20 entries.
            var taskLog = storage.GetLogs(octopusTaskId, TaskState.Success, new ActivityLogOptions
            {
                IncludeDetails = true,
                IncludeVerbose = includeVerboseOutput,
                MaxEntriesPerNode = tail
            });

            // The null-conditional leaves ActivityLog null when storage returns null, and
            // FirstOrDefault keeps only the first log returned.
            var details = new ScheduledTaskDetailsResource
            {
                ActivityLog = taskLog?.FirstOrDefault()
            };
            
            // The Raw link is resolved from the same name, so a client can fetch the full text log
            // for this task.
            details.Links.Add("Raw", UrlTemplate.Resolve(schedulerRoutes.Raw, new { name }));
            return details;
        }

        /// <summary>
        /// Only three task names are recognised. For example, ProcessSubscriptions maps to
        /// ScheduledTasks_ProcessSubscriptions, and any other name, including a different casing,
        /// raises ResourceNotFoundException.
        /// </summary>
        internal static string GetLogNameFromTaskName(string taskName)
        {
            switch (taskName)
            {
                case "ProcessAutoDeployments":
                    return "ScheduledTasks_ProcessAutoDeployments";
                case "ProcessRecurringScheduledDeployments":
                    return "ScheduledTasks_ProcessRecurringScheduledDeployments";
                case "ProcessSubscriptions":
                    return "ScheduledTasks_ProcessSubscriptions";
                default:
                    throw new ResourceNotFoundException(taskName);
            }
        }
    }
}
