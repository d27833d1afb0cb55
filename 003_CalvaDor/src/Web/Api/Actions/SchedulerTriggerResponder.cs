/*
 * HTTP action, limited to AdministerSystem, that asks the scheduler to run the task named by the
 * 'task' query-string value and answers 200 with a text message that repeats that name.
 */
using Nancy;
using Nancy.Responses.Negotiation;
using Octopus.Core.Resources;
using CalvaDor.Schedules;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SchedulerTriggerResponder : CustomActionResponder<SchedulerTriggerResponder>
    {
        static readonly StatusCodeRegistration textResponse = CustomResponder.RegisterResponse(HttpStatusCode.OK);
        readonly IScheduler scheduler;

        public SchedulerTriggerResponder(IScheduler scheduler)
        {
            this.scheduler = scheduler;
        }

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            // The query value is dynamic, and assigning it to string converts it; the name is then
            // passed on as given.
            string taskName = Request.Query.task;
            scheduler.TriggerTask(taskName);
            return textResponse.ResponseAsText(this, $"The task {taskName} has been triggered.");
        }
    }
}
