/*
 * Reports to administrators, as JSON, whether the scheduler is running and whether each scheduled
 * task is enabled. The scheduler and every IRunOnASchedule registration are resolved from the
 * Autofac lifetime scope on each request. Each task is then looked up in the scheduler by the name
 * of its ScheduledTaskType.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Nancy;
using CalvaDor.Schedules;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SchedulerGetResponder : CustomActionResponder<SchedulerGetResponder>
    {
        private readonly ILifetimeScope scope;

        public SchedulerGetResponder(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        private static readonly OctopusJsonRegistration<SchedulerStatusResource> ScheduledTaskRegistration =
            RegisterReturnedResponse<SchedulerStatusResource>(HttpStatusCode.OK);

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            var scheduler = scope.Resolve<IScheduler>();
            // Task names are the type names of the registered IRunOnASchedule implementations, and
            // each name is passed to scheduler.GetTask to read its IsEnabled flag. ToArray
            // evaluates the query before the response is built.
            var scheduledTaskStatus = scope.Resolve<IEnumerable<IRunOnASchedule>>()
                .Select(t => t.ScheduledTaskType.Name)
                .Select(name => new ScheduledTaskStatusResource
                {
                    Name = name,
                    IsEnabled = scheduler.GetTask(name).IsEnabled
                })
                .ToArray();

            // IsRunning describes the scheduler as a whole and is reported separately from each
            // task's enabled flag.
            var status = new SchedulerStatusResource
            {
                IsRunning = scheduler.IsRunning,
                TaskStatus = scheduledTaskStatus
            };
            return ScheduledTaskRegistration.ReturnOctopusJson(this, status);
        }
    }
}
