using System;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// State groups overlap on purpose; a state can belong to several. Changing a group changes every
/// Contains check built on it.
/// </summary>
public static class ServerTaskStates
{
    /// <summary>
    ///     Completed unsuccessfully states.
    /// </summary>
    public static readonly ServerTaskState[] CompletedUnsuccessfully =
        [ServerTaskState.Failed, ServerTaskState.TimedOut, ServerTaskState.Canceled];

    /// <summary>
    ///     Complete states. Used for exposing final states of tasks externally.
    /// </summary>
    public static readonly ServerTaskState[] Completed =
        [ServerTaskState.Success, ServerTaskState.Failed, ServerTaskState.TimedOut, ServerTaskState.Canceled];
    
    /// <summary>
    ///     Incomplete (active or running) states. Used for determining what processes are running.
    /// </summary>
    public static readonly ServerTaskState[] Incomplete =
        [ServerTaskState.New, ServerTaskState.Queued, ServerTaskState.Executing, ServerTaskState.Cancelling];

    /// <summary>
    ///     Active (executing or queued) states.
    /// </summary>
    public static readonly ServerTaskState[] Active = [ServerTaskState.Executing, ServerTaskState.Queued];

    /// <summary>
    ///     Running (Executing can non atomically move to Cancelled) states. Used internally in task execution.
    /// </summary>
    public static readonly ServerTaskState[] Running = [ServerTaskState.Executing, ServerTaskState.Cancelling];

    /// <summary>
    ///     States that indicate a task is not running.
    /// </summary>
    public static readonly ServerTaskState[] NotRunning = [
        ServerTaskState.Canceled, ServerTaskState.Failed, ServerTaskState.Success, ServerTaskState.TimedOut,
        ServerTaskState.Queued, ServerTaskState.New
    ];

    /// <summary>
    ///     Tasks which are not running and not cancelled or failed.
    /// </summary>
    public static readonly ServerTaskState[] Queued = [ServerTaskState.New, ServerTaskState.Queued];

    /// <summary>
    ///     States a task can cancel from. There is an <see cref="Active" /> group too.
    /// </summary>
    public static readonly ServerTaskState[] Interrupting =
        [ServerTaskState.Executing, ServerTaskState.Queued, ServerTaskState.New];

    /// <summary>
    ///     States that require manual intervention.
    /// </summary>
    public static readonly ServerTaskState[] ManualIntervention = [ServerTaskState.Queued];
}

/// <summary>
/// IsCompleted does not use the Completed group: the Incomplete states are listed in its switch,
/// and any state not listed returns true.
/// </summary>
public static class ServerTaskStateExtensionMethods
{
    /// <summary>
    ///     Checks if the <see cref="ServerTaskState" /> is finished.
    /// </summary>
    /// <param name="state"></param>
    /// <returns>true if the <see cref="ServerTaskState" /> is completed, otherwise false</returns>
    public static bool IsCompleted(this ServerTaskState state) =>
        state switch
        {
            ServerTaskState.New or ServerTaskState.Queued or ServerTaskState.Executing or ServerTaskState.Cancelling => false,
            _ => true
        };

    /// <summary>
    ///     Checks if the <see cref="ServerTaskState" /> is active.
    /// </summary>
    /// <param name="state"></param>
    /// <returns>true if the <see cref="ServerTaskState" /> is active, otherwise false</returns>
    public static bool IsActive(this ServerTaskState state) => ServerTaskStates.Active.Contains(state);

    /// <summary>
    ///     Checks if the <see cref="ServerTaskState" /> is a running task.
    /// </summary>
    /// <param name="state"></param>
    /// <returns>true if the <see cref="ServerTaskState" /> is running, otherwise false</returns>
    public static bool IsRunning(this ServerTaskState state) => ServerTaskStates.Running.Contains(state);

    /// <summary>
    ///     Checks if the <see cref="ServerTaskState" /> is queued.
    /// </summary>
    /// <param name="state"></param>
    /// <returns>true if the <see cref="ServerTaskState" /> is queued, otherwise false</returns>
    public static bool IsQueued(this ServerTaskState state) => ServerTaskStates.Queued.Contains(state);
}
