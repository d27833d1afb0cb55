/*
 * Guards a task start against a lost variable snapshot: a null set raises a
 * ControlledFailureException that names the execution type, and otherwise the same set is unfrozen
 * in place and returned.
 */
using Octopus.Core.Model.Variables;
using Octopus.Shared;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted;

public static class ManifestVariablesHelper
{
    public static VariableSet VerifyAndUnfreeze(VariableSet manifestVariables, string executionTypeName)
    {
        if (manifestVariables == null)
            throw new ControlledFailureException($"This {executionTypeName} cannot continue because the variable snapshot associated with it has been deleted. This can happen if the {executionTypeName} was imported from a different Calvador.");

        manifestVariables.Unfreeze();
        return manifestVariables;
    }
}
