using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.Orchestration.ServerTasks;

/// <summary>
/// What a parallel run does with the errors of its items: each item's error goes to that item's own
/// log block, and the errors of all items become the one error the whole run ends with.
/// </summary>
public static class OctoParallelExceptionProcessor
{
    /// <summary>
    /// Writes an item's error to its log block: a cancellation as a warning, anything else as an error
    /// (with its stack trace unless the failure was a controlled one).
    /// </summary>
    public static void LogException(ITaskLog taskLog, KnownExecutionError error)
    {
        var unpacked = error.UnpackFromContainers();
        if (IsCancellation(unpacked.ErrorType))
        {
            taskLog.Warn("Cancelled");
            return;
        }

        var printStackTrace = unpacked.ErrorType is not (KnownExecutionErrorType.ControlledFailureException
            or KnownExecutionErrorType.ControlledActionFailed
            or KnownExecutionErrorType.ActivityFailed
            or KnownExecutionErrorType.KnownDeploymentFailure);
        taskLog.Error(unpacked.PrettyPrint(printStackTrace));
    }

    /// <summary>
    /// The error a parallel run ends with: a cancellation when every item's error was one, otherwise
    /// an activity failure that holds the items' errors. The items' own details are already in their
    /// log blocks.
    /// </summary>
    public static KnownExecutionError TranslateToTaskCancelledOrActivityFailedException(IReadOnlyCollection<KnownExecutionError> errors)
    {
        if (errors.Count > 0 && errors.All(e => IsCancellation(e.UnpackFromContainers().ErrorType)))
            return KnownExecutionError.Create(new TaskCanceledException("The task was cancelled."), errors);

        return KnownExecutionError.Create(
            new ActivityFailedException(errors.Count == 1
                ? "One of the activities failed. Please see the log for details."
                : $"{errors.Count} of the activities failed. Please see the log for details."),
            errors);
    }

    static bool IsCancellation(KnownExecutionErrorType errorType)
        => errorType.IsOperationCanceledException() || errorType == KnownExecutionErrorType.TaskCancelled;
}
