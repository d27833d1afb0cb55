/*
 * Holds the output of one health check script run, either a handler result or an exception, and
 * answers health questions from its output variables. Each factory copies the variables into a
 * private dictionary. Reads go through a read-only view of that same dictionary, and
 * SetHasWarnings and CalamariUpdatedToLatest write into it, so later reads see those writes.
 * SetException likewise changes what status and details are derived from.
 */
using System.Collections.ObjectModel;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class ScriptRunResult : IScriptRunResult
    {
        /// <summary>
        /// Backing store behind OutputVariables; only SetHasWarnings and CalamariUpdatedToLatest
        /// write to it.
        /// </summary>
        readonly Dictionary<string, OutputVariable> outputVariables;

        ScriptRunResult(Dictionary<string, OutputVariable> outputVariables, Exception? exception)
        {
            this.outputVariables = outputVariables;
            // ReadOnlyDictionary wraps rather than copies, so this view shows later writes to
            // outputVariables.
            OutputVariables = new ReadOnlyDictionary<string, OutputVariable>(outputVariables);
            Exception = exception;
        }

        public static ScriptRunResult FromException(Exception exception)
        {
            Dictionary<string, OutputVariable> outputVariables;
            // A failed action handler still carries its result, so its output variables are kept
            // for the status, details and other lookups.
            if (exception is ActionHandlerFailedException actionHandlerFailedException)
            {
                outputVariables = new Dictionary<string, OutputVariable>(actionHandlerFailedException
                    .Result
                    .OutputVariables);
            }
            else
            {
                // Any other exception leaves an empty collection, so every lookup sees no
                // variables.
                outputVariables = [];
            }

            return new ScriptRunResult(outputVariables, exception);
        }

        public static ScriptRunResult FromActionHandlerResult(IActionHandlerResult actionHandlerResult)
        {
            // Copied, so the setters never write into the handler's own collection.
            return new ScriptRunResult(new Dictionary<string, OutputVariable>(actionHandlerResult.OutputVariables), null);
        }

        public IReadOnlyDictionary<string, OutputVariable> OutputVariables { get; }
        public Exception? Exception { get; private set; }

        public MachineStatus GetMachineStatus()
        {
            return OutputVariables.GetMachineStatus(Exception);
        }

        public void SetHasWarnings(bool hasWarnings)
        {
            // Uses the indexer, so this overwrites any value the script or an earlier call set
            // for HasWarnings.
            outputVariables[SpecialVariables.HasWarnings] =
                new OutputVariable(SpecialVariables.HasWarnings, hasWarnings.ToString(), false);
        }
        
        public string? GetDetails()
        {
            return OutputVariables.GetDetails(Exception);
        }

        public OperatingSystemDetails? GetOperatingSystemDetails()
        {
            return OutputVariables.GetOperatingSystemDetails();
        }

        public bool HasLatestCalamariVersion()
        {
            return OutputVariables.HasLatestCalamariVersion();
        }

        public void CalamariUpdatedToLatest()
        {
            // Stores the text True under the HasLatestCalamariVersion key, overwriting whatever
            // the script reported.
            outputVariables[SpecialVariables.HasLatestCalamariVersion] =
                new OutputVariable(SpecialVariables.HasLatestCalamariVersion, true.ToString(), false);
        }

        public TentacleInformation? GetTentacleInformation()
        {
            return OutputVariables.GetTentacleInformation();
        }

        public KubernetesAgentHealthCheckInformation? GetKubernetesAgentInformation()
        {
            return OutputVariables.GetKubernetesAgentInformation();
        }

        public string[] GetKubernetesAgentServerCommsAddresses()
        {
            return OutputVariables.GetKubernetesAgentServerCommsAddresses();
        }

        /// <summary>
        /// Replacing the exception after construction changes what GetMachineStatus and GetDetails
        /// return, since both pass Exception on every call.
        /// </summary>
        public void SetException(Exception exception)
        {
            Exception = exception;
        }
    }
}
