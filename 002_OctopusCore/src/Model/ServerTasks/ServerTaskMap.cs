/*
 * Maps ServerTask documents. It caps name, description, error message, concurrency tag and server
 * node id at the lengths given in ServerTaskFieldKeys.
 */
using System;
using Nevermore.Mapping;
using Octopus.Core.ServerTasks;

namespace Octopus.Core.Model.ServerTasks
{
    public class ServerTaskMap : DocumentMap<ServerTask>
    {
        public ServerTaskMap()
        {
            Column(m => m.Name).WithMaxLength(ServerTaskFieldKeys.NameMaxLength);
            Column(m => m.Description).WithMaxLength(ServerTaskFieldKeys.DescriptionMaxLength);
            Column(m => m.QueueTime);
            // Start and completion times, error, concurrency tag, node, project, environment,
            // tenant and space may all be null, so tasks not tied to a project can be stored.
            Column(m => m.StartTime).Nullable();
            Column(m => m.CompletedTime).Nullable();
            Column(m => m.ErrorMessage).Nullable().WithMaxLength(ServerTaskFieldKeys.ErrorMessageMaxLength);
            Column(m => m.ConcurrencyTag).Nullable().WithMaxLength(ServerTaskFieldKeys.ConcurrencyTagMaxLength);
            Column(m => m.State);
            Column(m => m.HasPendingInterruptions);
            Column(m => m.HasWarningsOrErrors);
            Column(m => m.ServerNodeId).WithMaxLength(ServerTaskFieldKeys.ServerNodeIdMaxLength).Nullable();
            Column(m => m.ProjectId).Nullable();
            Column(m => m.EnvironmentId).Nullable();
            Column(m => m.TenantId).Nullable();
            Column(m => m.DurationSeconds);
            // SpaceId is nullable here, unlike in the other maps, so a task need not belong to a
            // space.
            Column(m => m.SpaceId).Nullable();
        }
    }
}
