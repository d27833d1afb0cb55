using System;
using System.Diagnostics;
using System.Threading;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;

namespace CalvaDor.Orchestration.ServerTasks
{
    /// <summary>
    /// One server task while it runs on this node: its log, controller type and arguments, its own
    /// cancellation and pause state, the time it has run, and whether completing it failed (the
    /// runner's polling loop then re-attempts the completion).
    /// </summary>
    public class RunningTask : IRunningTask
    {
        readonly CancellationTokenSource cancellationTokenSource = new();
        readonly OctoCancel cancel;
        readonly OctoPause pause = new();
        readonly Stopwatch stopwatch = new();
        readonly string? additionalDescription;

        public RunningTask(ServerTaskId taskId,
                           SpaceId? spaceId,
                           ITaskLog taskLog,
                           string description,
                           string? additionalDescription,
                           Type rootTaskControllerType,
                           object arguments,
                           TaskName taskName)
        {
            TaskId = taskId.Value;
            SpaceId = spaceId;
            TaskLog = taskLog;
            Description = description;
            this.additionalDescription = additionalDescription;
            RootTaskControllerType = rootTaskControllerType;
            Arguments = arguments;
            Name = taskName.Name;
            cancel = new OctoCancel(cancellationTokenSource);
        }

        public string TaskId { get; }
        public SpaceId? SpaceId { get; }
        public ITaskLog TaskLog { get; }
        public string Name { get; }
        public object Arguments { get; }
        public string Description { get; }
        public Type RootTaskControllerType { get; }

        // The additional description follows the description after a space, as in the task's
        // execution command.
        public string? FullDescription => string.IsNullOrEmpty(additionalDescription) ? Description : Description + " " + additionalDescription;

        public TimeSpan Elapsed => stopwatch.Elapsed;
        public bool FailedToComplete { get; private set; }
        public Exception FinalException { get; set; } = null!;

        public CancellationToken CancellationToken => cancel.CancellationToken;

        public void Start()
        {
            stopwatch.Start();
        }

        public void Complete()
        {
            stopwatch.Stop();
            FailedToComplete = false;
        }

        public void MarkAsFailedToComplete()
        {
            stopwatch.Stop();
            FailedToComplete = true;
        }

        public void ReattemptComplete()
        {
            FailedToComplete = false;
        }

        public void Cancel()
        {
            // Cancelling more than once neither logs again nor signals the token again.
            if (CancellationToken.IsCancellationRequested)
                return;

            TaskLog.Info("Requesting cancellation...");
            cancel.Cancel();
        }

        public void Cancel(string reason)
        {
            if (CancellationToken.IsCancellationRequested)
                return;

            TaskLog.Info(string.IsNullOrEmpty(reason) ? "Requesting cancellation..." : "Requesting cancellation due to " + reason + "...");
            cancel.Cancel(reason);
        }

        public void Pause() => pause.Pause();

        public bool IsPaused() => pause.IsPaused();
    }
}
