/*
 * Translates task states between the internal ServerTaskState enum and the TaskState contract
 * enum. The mapping is not symmetric: New becomes Queued, so a round trip turns New into Queued,
 * and no TaskState maps back to New. Any unlisted value throws ArgumentOutOfRangeException instead
 * of falling back to a default.
 */
using System;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.Mapping;

public static class ServerTaskStateExtensionMethods
{
    public static TaskState ToTaskState(this ServerTaskState source)
    {
        return source switch
        {
            // New tasks are reported as Queued
            ServerTaskState.New => TaskState.Queued,
            ServerTaskState.Queued => TaskState.Queued,
            ServerTaskState.Executing => TaskState.Executing,
            ServerTaskState.Failed => TaskState.Failed,
            ServerTaskState.Canceled => TaskState.Cancelled,
            ServerTaskState.TimedOut => TaskState.TimedOut,
            ServerTaskState.Success => TaskState.Success,
            ServerTaskState.Cancelling => TaskState.Cancelling,
            _ => throw new ArgumentOutOfRangeException(nameof(source), source, $"Unknown ServerTaskState {source}")
        };
    }

    public static ServerTaskState ToServerTaskState(this TaskState source)
    {
        return source switch
        {
            TaskState.Queued => ServerTaskState.Queued,
            TaskState.Executing => ServerTaskState.Executing,
            TaskState.Failed => ServerTaskState.Failed,
            TaskState.Cancelled => ServerTaskState.Canceled,
            TaskState.TimedOut => ServerTaskState.TimedOut,
            TaskState.Success => ServerTaskState.Success,
            TaskState.Cancelling => ServerTaskState.Cancelling,
            _ => throw new ArgumentOutOfRangeException(nameof(source), source, $"Unknown TaskState {source}")
        };
    }
}
