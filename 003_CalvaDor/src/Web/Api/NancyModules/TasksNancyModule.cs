/*
 * Registers the task routes, where the stored model is ServerTask and responses are TaskResource.
 * Plain loading and creation go through the generic Load and Create helpers. Details, raw logs,
 * reruns, cancellation, state changes, queue inspection and task type listing are handed to
 * dedicated responder types through CustomAction and CustomQuery. The constructor uses Mixed
 * scoping rather than the Space scoping of the tag set routes.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class TasksNancyModule : OctopusNancyModule
    {
        public TasksNancyModule() : base(RouteScoping.Mixed)
        {
            // The id capture comes before a literal suffix, so /details, /raw, /queued-behind,
            // /cancel and /state are separate routes from the bare "/tasks/{id}".
            Get["/tasks/{id}/details"] = _ => CustomAction<TaskResource, TaskDetailsResponder>()
                .WithDescription(@"Gets a single task by ID, including the full task log as a tree of activity elements.");

            Get["/tasks/{id}/raw"] = _ => CustomAction<TaskResource, TaskRawResponder>()
                .WithDescription(@"Gets the full task log of a given resource as plain text. Useful when the log needs to be rendered to a console or sent as an email attachment.");

            Get["/tasks/{id}"] = _ => Load<ServerTask, TaskResource>()
                .WithDescription(@"Gets a single task by ID.");

            // Paged custom queries pair WithDefaultItemsPerPage with a link template picked from
            // TaskRoutes by the lambda.
            Get["/tasks/{id}/queued-behind"] = _ => CustomQuery<TaskResource, TaskQueuedBehindResponder>()
                .WithDescription(@"Gets a list of tasks that this task is currently queued behind.")
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<CustomQueryResponseDescriptor<TaskQueuedBehindResponder>, TaskRoutes>(r => r.QueuedBehind);

            Get["/tasks"] = _ => CustomQuery<TaskResource, ListTasksResponder>()
                .WithDescription(@"Lists all of the tasks in the supplied Octopus Deploy Space. The results will be sorted from newest to oldest.")
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<CustomQueryResponseDescriptor<ListTasksResponder>, TaskRoutes>(r => r.Index);

            // Here the literal "rerun" precedes the id, unlike the other per-task actions, which
            // put the id first.
            Post["/tasks/rerun/{id}"] = _ => CustomAction<TaskResource, TaskRerunResponder>()
                .WithDescription(@"Creates a new task and executes it, using a given task as the input. Note that deployment tasks cannot be re-run.");

            Post["/tasks/{id}/cancel"] = _ => CustomAction<TaskResource, TaskCancelResponder>()
                .WithDescription(@"Marks the given task as canceled.");

            // Six rules are attached in this order. They cover who may queue the task, its
            // arguments, the space id on system tasks, queue handling, queue time and concurrency
            // tag, and auditing. Reordering these calls changes the sequence handed to the
            // descriptor.
            Post["/tasks"] = _ => Create<ServerTask, TaskResource>()
                .WithDescription(@"Creates a new task.")
                .WithRule(new TaskMustBeQueuableByUsers())
                .WithRule(new TaskMustHaveValidArguments())
                .WithRule(new SystemTasksShouldNotHaveSpaceIdSet())
                .WithRule(new TaskQueueWillPop())
                .WithRule(new PopulateQueueTimeAndConcurrencyTag())
                .WithRule(new TaskAuditRule());

            Post["/tasks/{id}/state"] = _ => CustomAction<TaskResource, TaskStateResponder>()
                .WithDescription(@"Change the state of a task");
            
            // This is the only route in this module marked AllowAnonymousAccess. The literal
            // "tasktypes" segment outranks the {id} capture of "/tasks/{id}".
            Get["/tasks/tasktypes"] = _ => CustomQuery<TaskTypeResource, ListTaskTypesResponder>()
                .WithDescription(@"Lists supported task types.")
                .AllowAnonymousAccess()
                .WithLinkTemplate<CustomQueryResponseDescriptor<ListTaskTypesResponder>, TaskRoutes>(r => r.TaskTypes);
        }
    }
}
