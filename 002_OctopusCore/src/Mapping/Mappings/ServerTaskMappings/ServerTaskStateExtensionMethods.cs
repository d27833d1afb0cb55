/*
 * Converts a server task's final state into the matching deployment completion state, with one
 * case for each of the four finishing states.
 */
using System;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Projects.DeploymentCompletions;

namespace Octopus.Core.Mapping.Mappings.ServerTaskMappings
{
    public static class ServerTaskStateExtensionMethods
    {
        public static DeploymentCompletionState ToDeploymentCompletionState(this ServerTaskState source)
        {
            // Any other state raises ArgumentOutOfRangeException carrying the value, so only the
            // four states listed here can be mapped.
            return source switch
            {
                ServerTaskState.Failed => DeploymentCompletionState.Failed,
                ServerTaskState.Canceled => DeploymentCompletionState.Canceled,
                ServerTaskState.Success => DeploymentCompletionState.Success,
                ServerTaskState.TimedOut => DeploymentCompletionState.TimedOut,
                _ => throw new ArgumentOutOfRangeException(nameof(source), source, $"Cannot map from {source} to a valid {nameof(DeploymentCompletionState)}")
            };
        }
    }
}
