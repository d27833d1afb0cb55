/*
 * Turns execution outcomes into the exceptions that stop a deployment. Action handler results are
 * mapped to ExecutionsActionResult and switched on their outcome: success yields no exception,
 * cancellation and timeout get fixed messages, and any other outcome becomes a failure. Script
 * results are checked flag by flag instead. Both paths build the same exit-code message when no
 * result message is given.
 */
using System;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Tasks;
using ExecutionOutcome = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ExecutionOutcome;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

public static class SuccessArbitrator
{
    public const string ScriptFailureFromCancellationMessage = "The remote script was cancelled";
    public const string ScriptFailureFromTimeoutMessage = "The remote script timed out waiting for another script to complete";

    public static void ThrowIfNotSuccessful(IActionHandlerResult result)
    {
        // A null result from the mapping means success, and the method returns without throwing.
        if (GetExceptionFromUnsuccessfulActionHandlerResult(MapFromActionHandlerResultToExecutionsActionResult.Map(result)) is { } exception)
            throw exception;
    }

    public static Exception? GetExceptionFromUnsuccessfulActionHandlerResult(ExecutionsActionResult result)
    {
        switch (result.Outcome)
        {
            case ExecutionOutcome.Successful:
                return null;
            case ExecutionOutcome.Canceled:
                return new OperationCanceledException(ScriptFailureFromCancellationMessage);
            case ExecutionOutcome.TimedOut:
                return new TimeoutException(ScriptFailureFromTimeoutMessage);
            case ExecutionOutcome.Failed:
            // Unrecognised outcomes are treated as failures. For example, exit code 1 with no
            // result message gives "The remote script failed with exit code 1".
            default:
                var resultMessage = result.ResultMessage ?? $"The remote script failed with exit code {result.ExitCode}{FriendlyExitCodeMessage(Environment.NewLine, result.ExitCode)}";

                return new ActionHandlerFailedException(resultMessage, result);
        }
    }

    public static void ThrowIfNotSuccessful(ScriptResult result)
    {
        // Flags are checked in order, so cancellation wins over timeout and timeout wins over
        // failure. With no flag set the method returns normally.
        if (result.WasCancelled)
            throw new OperationCanceledException(ScriptFailureFromCancellationMessage);

        if (result.TimedOut)
            throw new TimeoutException(ScriptFailureFromTimeoutMessage);

        if (result.WasUnsuccessful)
            throw new ActivityFailedException(result.ResultMessage ?? UnsuccessfulScriptFailureMessage(result.ExitCode));
    }

    public static string UnsuccessfulScriptFailureMessage(int exitCode)
    {
        return $"The remote script failed with exit code {exitCode}{FriendlyExitCodeMessage(Environment.NewLine, exitCode)}";
    }

    static string FriendlyExitCodeMessage(string prefix, int exitCode)
    {
        // Only -46 and -45 add an explanatory line after the prefix; every other code adds
        // nothing. For example, -45 with a newline prefix puts the Tentacle sentence on its own
        // line.
        return exitCode switch
        {
            -46 => prefix + "The script has stopped running on Tentacle and the result of the script is unknown.",
            -45 => prefix + "Tentacle has no record of the script so the result of the script is unknown.",
            _ => string.Empty
        };
    }
}
