/*
 * Result of an executed action: output variables, script output actions, a message and an exit
 * code. The outcome is not stored; it is recomputed from the exit code each time it is read.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.Model
{
    public class ExecutionsActionResult
    {
        public ExecutionsActionResult(IReadOnlyDictionary<string, OutputVariable> outputVariables, IReadOnlyList<ScriptOutputAction> scriptOutputActions, string resultMessage, int exitCode)
        {
            OutputVariables = outputVariables;
            ScriptOutputActions = scriptOutputActions;
            ResultMessage = resultMessage;
            ExitCode = exitCode;
        }

        public IReadOnlyDictionary<string, OutputVariable> OutputVariables { get; private set; }
        public IReadOnlyList<ScriptOutputAction> ScriptOutputActions { get; private set; }
        public string ResultMessage { get; private set; }
        public int ExitCode { get; private set; }
        /// <summary>
        /// For example, ExitCode -44 yields TimedOut and ExitCode 2 yields Failed.
        /// </summary>
        public ExecutionOutcome Outcome => ExitCode.CalculateExecutionOutcome();
        /// <summary>
        /// Builds a result with no output variables, no output actions, a null message and exit
        /// code 0, so Outcome reports Successful.
        /// </summary>
        public static ExecutionsActionResult FromSuccess() =>
            new ExecutionsActionResult(new Dictionary<string, OutputVariable>(), [], null, 0);
    }
}
