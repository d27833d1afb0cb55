/*
 * Chooses how isolated a script runs from deployment variables. Full isolation is used when the
 * bypass-deployment-mutex flag reads false, otherwise no isolation.
 */
using Octopus.Tentacle.Contracts;
using Octopus.Variables.Special;
using Octostache;

namespace Octopus.Worker
{
    static class ScriptIsolationLevels
    {
        public static ScriptIsolationLevel FullIsolationUnlessDeploymentMutexBypassed(VariableDictionary variables)
        {
            return variables.GetFlag(SpecialVariables.BypassDeploymentMutex) == false ? ScriptIsolationLevel.FullIsolation : ScriptIsolationLevel.NoIsolation;
        }
    }
}
