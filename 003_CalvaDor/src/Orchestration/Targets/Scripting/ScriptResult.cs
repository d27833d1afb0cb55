/*
 * Carries the outcome of a script run, an exit code plus whatever output was captured, and cannot
 * be changed after construction. The success, failure, cancellation and timeout flags are all
 * computed from the exit code. The three factories differ only in where the captured output comes
 * from: none, an output filter, or explicit values.
 */
using System.Collections.Generic;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class ScriptResult
    {
        protected ScriptResult(int exitCode)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; private init; }

        /// <summary>
        /// Stays null when the result is built by FromCompletedProcess.
        /// </summary>
        public string ResultMessage { get; private init; }
        public bool WasCancelled => ExitCode.WasCancelled();

        public bool TimedOut => ExitCode.TimedOut();

        public bool WasUnsuccessful => ExitCode.WasUnsuccessful();
        
        public bool WasSuccessful => ExitCode.WasSuccessful();

        /// <summary>
        /// The collections start empty. The factories replace them with the very list and
        /// collection instances they are given, not copies.
        /// </summary>
        public List<ServiceMessage> ServiceMessages { get; private init; } = new();

        public List<ScriptOutputAction> OutputActions { get; private init; } = new();

        public OutputVariableCollection OutputVariables { get; private init; } = new();

        public List<CollectedArtifact> Artifacts { get; private init; } = new();

        /// <summary>
        /// Used when there is only an exit code, so every collection is empty and ResultMessage is
        /// null.
        /// </summary>
        public static ScriptResult FromCompletedProcess(int exitCode) => new(exitCode);

        public static ScriptResult FromScriptOutputFilter(int exitCode, IScriptOutputFilter output) => new(exitCode)
        {
            Artifacts = output.Artifacts,
            OutputActions = output.Actions,
            OutputVariables = output.OutputVariables,
            ServiceMessages = output.ServiceMessages,
            ResultMessage = output.ResultMessage,
        };

        public static ScriptResult FromScriptExecution(
            int exitCode,
            List<CollectedArtifact> collectedArtifacts,
            List<ScriptOutputAction> outputActions,
            OutputVariableCollection outputVariables,
            List<ServiceMessage> serviceMessages,
            string resultMessage) => new(exitCode)
        {
            Artifacts = collectedArtifacts,
            OutputActions = outputActions,
            OutputVariables = outputVariables,
            ServiceMessages = serviceMessages,
            ResultMessage = resultMessage
        };
    }
}
