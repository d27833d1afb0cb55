/*
 * Turns a ScriptResult into an IActionHandlerResult by copying its output variables, output
 * actions, message and exit code and folding its status flags into one ExecutionOutcome. The
 * constructor has no access modifier, so it is private, and instances can only be built through
 * FromScriptResult.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps
{
    public class ActionHandlerResult : IActionHandlerResult
    {
        ActionHandlerResult(ScriptResult result)
        {
            OutputVariables = result.OutputVariables;
            // Success is checked first, so a successful result counts as Success whatever its
            // cancelled or timed-out flags say. Otherwise cancellation wins over timeout, and
            // Failed is the fallback.
            if (result.WasSuccessful)
            {
                Outcome = ExecutionOutcome.Success;
            }
            else
            {
                if (result.WasCancelled)
                {
                    Outcome = ExecutionOutcome.Cancelled;
                }
                else if (result.TimedOut)
                {
                    Outcome = ExecutionOutcome.Timeout;
                }
                else
                {
                    Outcome = ExecutionOutcome.Failed;
                }
            }

            ResultMessage = result.ResultMessage;
            ExitCode = result.ExitCode;
            OutputActions = result.OutputActions;
        }

        public IReadOnlyDictionary<string, OutputVariable> OutputVariables { get; }
        public IReadOnlyList<ScriptOutputAction> OutputActions { get; }
        public ExecutionOutcome Outcome { get; }
        /// <summary>
        /// Derived from Outcome rather than stored, so the two can never disagree.
        /// </summary>
        public bool WasSuccessful => Outcome == ExecutionOutcome.Success;
        public string ResultMessage { get; }
        public int ExitCode { get; }

        public static ActionHandlerResult FromScriptResult(ScriptResult result)
        {
            return new ActionHandlerResult(result);
        }
    }
}
