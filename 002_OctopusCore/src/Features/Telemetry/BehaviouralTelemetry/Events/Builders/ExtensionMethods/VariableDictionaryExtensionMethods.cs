using Octopus.CoreUtilities.Extensions;
using Octostache;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

static class VariableDictionaryExtensionMethods
{
    /// <summary>
    /// Gets the first ExecutionInfo for a specific Action and DeploymentTarget Name
    /// </summary>
    internal static ExecutionInfo GetExecutionInfo(this VariableDictionary variableSet, string actionName, string deploymentTargetName)
    {
        // Variable names are indexed by both action and machine, so each target's values are read
        // separately.
        var location = variableSet.Get(SpecialVariables.GetMachineIndexedActionOutputVariableName(actionName, deploymentTargetName, SpecialVariables.Action.ExecutionContext.Location));
        var workerId = variableSet.Get(SpecialVariables.GetMachineIndexedActionOutputVariableName(actionName, deploymentTargetName, SpecialVariables.Action.ExecutionContext.WorkerId));
        var isDynamicWorker = variableSet.Get(SpecialVariables.GetMachineIndexedActionOutputVariableName(actionName, deploymentTargetName, SpecialVariables.Action.ExecutionContext.IsDynamicWorker));

        //This property is optional for some of the hardcoded Kubernetes steps (some, but not all, of which either won't/can't be migrated to the new step wizard)
        location ??= "Unknown";

        // WorkerId and IsDynamicWorker may be null here; only Location gets a fallback.
        return new ExecutionInfo(location, deploymentTargetName, workerId, isDynamicWorker);
    }

    /// <summary>
    /// Gets a collection of ExecutionInfo that match a specific action name
    /// </summary>
    internal static IList<ExecutionInfo> GetExecutionInfo(this VariableDictionary variableSet, string actionName)
    {
        // Location is the anchor variable: a machine only yields an entry if its Location output
        // exists.
        var output = variableSet
            .Where(v => SpecialVariables.IsMachineIndexedOutputVariableForGivenActionAndVariable(v.Key, actionName, SpecialVariables.Action.ExecutionContext.Location))
            .Select(v =>
            {
                var machineName = SpecialVariables.GetOutputVariableMachineIndex(v.Key);

                //If the ID or IsDynamicWorker variables are missing, then it doesn't really matter; we won't be able to resolve a lookup back to any info, it's not distinguishable from a missing worker lookup
                var workerId = machineName != null ? variableSet.Get(SpecialVariables.GetMachineIndexedActionOutputVariableName(actionName, machineName, SpecialVariables.Action.ExecutionContext.WorkerId), null) : null;
                var isDynamicWorker = machineName != null ? variableSet.Get(SpecialVariables.GetMachineIndexedActionOutputVariableName(actionName, machineName, SpecialVariables.Action.ExecutionContext.IsDynamicWorker), null) : null;

                // Distinct relies on record value equality, so duplicate outputs for the same
                // machine collapse into one entry.
                return new ExecutionInfo(v.Value, machineName, workerId, isDynamicWorker);
            })
            .Where(v => v.TargetName != null) //Only return machines we know the names of, this is a required property
            .Distinct()
            .ToList();

        //If the machine lookup returns nothing, then parse it as a worker element as the array will be empty
        return output.IsNullOrEmpty()
            ? new List<ExecutionInfo> { GetWorkerExecutionInfo(variableSet, actionName) }
            : output;
    }

    /// <summary>
    /// Gets the ExecutionInfo for workers, that have been added pre-execution
    /// There are scenarios where we don't actually have a Location available as variables (i.e. a Bash Script) so it will be marked as Unknown
    /// This mainly applies to Dynamic Workers on GitHub Actions or Kubernetes Native where they they generally wouldn't provide variables at the start
    /// of the step so we take what is available
    /// </summary>
    internal static ExecutionInfo GetWorkerExecutionInfo(this VariableDictionary variableSet, string actionName)
    {
        // Worker-level outputs are indexed by action only, with no machine name.
        var locationVariable = SpecialVariables.GetIndexedActionOutputVariable(actionName, SpecialVariables.Action.ExecutionContext.Location);
        var workerIdVariable = SpecialVariables.GetIndexedActionOutputVariable(actionName, SpecialVariables.Action.ExecutionContext.WorkerId);
        var isDynamicWorkerVariable = SpecialVariables.GetIndexedActionOutputVariable(actionName, SpecialVariables.Action.ExecutionContext.IsDynamicWorker);

        // An explicit null default lets a missing Location fall back to "Unknown".
        var location = variableSet.Get(locationVariable, defaultValue: null) ?? "Unknown";
        var workerId = variableSet.Get(workerIdVariable);
        var isDynamicWorker = variableSet.Get(isDynamicWorkerVariable);

        // A null target name makes the target type "None" downstream.
        return new ExecutionInfo(location, null, workerId, isDynamicWorker);
    }
}
