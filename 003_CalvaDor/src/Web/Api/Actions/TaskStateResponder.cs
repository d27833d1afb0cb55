/*
 * Moves a server task between the Cancelling and Canceled states on request. ExecuteRegistered
 * validates the state and reason from the request body and loads the task by id. It then rejects
 * tasks that are unchanged or not in a changeable state. Finally it records a state change event
 * with the reason, updates and commits the task in the injected transaction, and returns it as a
 * TaskResource.
 */
using System;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskStateResponder : CustomActionWithIdResponder<TaskStateResponder>
    {
        /// <summary>
        /// This array is both the set of allowed target states and the set of allowed current
        /// states, so the only changes that can pass are Cancelling to Canceled or back.
        /// </summary>
        static readonly TaskState[] statesThatCanBeChanged = {TaskState.Cancelling, TaskState.Canceled};

        protected override Permission ActionLevelPermission => Permission.None;

        static readonly OctopusJsonRegistration<TaskResource> taskRegistration = JsonRegistration<TaskResource>();
        static readonly BadRequestRegistration noStateRegistration = T("The task state is required.");
        static readonly BadRequestRegistration noReasonRegistration = T("A reason for the change is required.");

        static readonly BadRequestRegistration unrecognizedStateRegistration =
            T<string>(s => $"The state {s} is not recognized as a task state.");

        static readonly BadRequestRegistration invalidStateRegistration = T<TaskState, string>((t,s) => $"The task can not be put into the state {t}.  Valid states are: {s}.");

        static readonly BadRequestRegistration alreadyInStateRegistration =
            T<TaskState>(t => $"The task is already in the state {t}.");

        static readonly BadRequestRegistration cannotChangeStateRegistration = T<TaskState, string>((t,s) => $"The task is currently in the {t} state and can not be changed.  It can only be changed out of the states: {s}.");

        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly IModelBinder modelBinder;

        public TaskStateResponder(IOctopusRelationalTransaction transaction, IEventStore eventStore, IModelBinder modelBinder)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.modelBinder = modelBinder;
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var content = modelBinder.Bind<dynamic>() 
                .SelectValueOr<dynamic, dynamic>(value => value, null);
            // A missing field yields null through ?., which IsNullOrWhiteSpace then rejects along
            // with empty or blank text.
            var state = content.state?.Value;
            if (string.IsNullOrWhiteSpace(state))
                return noStateRegistration.Response();

            var reason = content.reason?.Value;
            
            if (string.IsNullOrWhiteSpace(reason))
                return noReasonRegistration.Response();

            // Parsing ignores case, so "canceled" gives TaskState.Canceled; an integer string also
            // parses and is left to the next check.
            if (!Enum.TryParse(state, true, out TaskState taskState))
                return unrecognizedStateRegistration.Response($"The state {state} is not recognized as a task state.");

            if (!Array.Exists(statesThatCanBeChanged, el => el == taskState))
                return invalidStateRegistration.Response($"The task can not be put into the state {state}.  Valid states are: {string.Join(", ", statesThatCanBeChanged)}.");
            
            // Both request checks run before this load, so bad input never reads the task.
            var task = transaction.LoadRequired<Core.Model.ServerTasks.ServerTask>(id);

            if (taskState == task.State)
                return alreadyInStateRegistration.Response($"The task is already in the state {taskState}.");

            // Example: a task in any state other than Cancelling or Canceled is refused here, even
            // when the requested state is valid.
            if (!Array.Exists(statesThatCanBeChanged, el => el == task.State))
                return cannotChangeStateRegistration.Response($"The task is currently in the {task.State} state and can not be changed.  It can only be changed out of the states: {string.Join(", ", statesThatCanBeChanged)}.");

            task.State = taskState;

            var @event = Event
                .Build(EventCategory.TaskStateChange, task.SpaceId)
                .Append("Task ")
                .AppendReference(task.DescriptionUnique, task.Id)
                .Append(
                    $" was set to {taskState}: {reason}")
                .Build();
            
            // The event is stored before the task update and the commit, using a system runner
            // from the same transaction.
            eventStore.Store(transaction.AsSystemRunner(), @event, task);

            transaction.Update(task);
            transaction.Commit();

            // Returns the task as changed in memory above, converted to TaskResource.
            return taskRegistration.ReturnOctopusJson(this, task.ConvertTo<TaskResource>());
        }
    }
}
