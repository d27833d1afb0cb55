/*
 * Adapts a script execution result into the action handler result type.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps
{
    public class ScriptActionHandlerResult : ActionHandlerResult
    {
        /// <summary>
        /// The private constructor makes FromScriptResult the only way to build an instance.
        /// </summary>
        ScriptActionHandlerResult(ScriptResult result)
        {
            OutputVariables = result.OutputVariables;
            // The outcome is computed from the exit code alone; the result message does not affect
            // it.
            Outcome = result.ExitCode.CalculateExecutionOutcome();
            ResultMessage = result.ResultMessage;
            ExitCode = result.ExitCode;
            OutputActions = result.OutputActions;
            ServiceMessages = result.ServiceMessages;
        }

        public static ScriptActionHandlerResult FromScriptResult(ScriptResult result)
        {
            return new ScriptActionHandlerResult(result);
        }
    }
}
