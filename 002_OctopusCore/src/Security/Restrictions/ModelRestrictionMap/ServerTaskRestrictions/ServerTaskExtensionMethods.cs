/*
 * Extension helpers on ServerTask. The IsRestricted overloads treat a task as restricted when any
 * worker pool or environment ids are supplied, or else when the task's RestrictedTo argument
 * equals the given string. Done moves a task that is executing or cancelling into its final state.
 */
#nullable enable
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using static Octopus.Core.Resources.BuiltInTasks.Health;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    public static class ServerTaskExtensionMethods
    {
        /// <summary>
        /// Wraps the single id in a one-element collection, or an empty one when it is null, and
        /// defers to the collection overload. So a null id falls through to the RestrictedTo
        /// comparison.
        /// </summary>
        public static bool IsRestricted(
            this ServerTask model,
            string restrictedTo,
            WorkerPoolId workerPoolId
        )
        {
            return model.IsRestricted(restrictedTo, !Equals(workerPoolId, null) ? new ReferenceCollection<WorkerPoolId>(new[] { workerPoolId }) : new ReferenceCollection<WorkerPoolId>());
        }
        
        public static bool IsRestricted(
            this ServerTask model,
            string restrictedTo,
            ReferenceCollection<WorkerPoolId> workerPoolIds
        )
        {
            // Any supplied id returns true at once, without reading the task arguments.
            if (workerPoolIds.Any()) return true;
            
            // The static string.Equals compares ordinally and treats two nulls as equal, so an
            // absent argument matches only a null restrictedTo.
            return string.Equals(model.Arguments.Value<string>(Arguments.RestrictedTo), restrictedTo);
        }

        public static bool IsRestricted(
            this ServerTask model,
            string restrictedTo,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds
        )
        {
            // Same rule as the worker pool overload: any environment id short-circuits to true.
            if (environmentIds.Any()) return true;
            
            return string.Equals(model.Arguments.Value<string>(Arguments.RestrictedTo), restrictedTo);
        }

        public static void Done(this ServerTask task, DateTimeOffset finishedTime, string? errorMessage, bool isCancellationError)
        {
            // Extension methods can be invoked on a null receiver, so a null task is ignored
            // instead of throwing.
            if (task is null) return;

            switch (task.State)
            {
                case ServerTaskState.Executing:
                    switch (errorMessage)
                    {
                        case null:
                            // A CompletedTime already recorded on the task wins over finishedTime.
                            var date = task.CompletedTime ?? finishedTime;
                        
                            task.Complete(date);
                            break;
                        default:
                            // Any non-null message, even an empty one, lands here and becomes
                            // either a cancellation or a failure.
                            if (isCancellationError)
                            {
                                task.Cancel(true, finishedTime, errorMessage);
                            }
                            else
                            {
                                task.Fail(errorMessage, finishedTime);
                            }
                            break;
                    }
                    break;
                // A cancelling task is cancelled whatever errorMessage holds. Tasks in any other
                // state are left unchanged.
                case ServerTaskState.Cancelling:
                    task.Cancel(false, finishedTime);
                    break;
            }
        }
    }
}
