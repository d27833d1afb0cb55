/*
 * Turns the deployment-mutex bypass flag in a variable dictionary into a script isolation level: a
 * set flag gives NoIsolation, otherwise FullIsolation. The two methods differ only in what they
 * assume when the flag is absent.
 */
using Octopus.Core.Variables;
using Octopus.Tentacle.Contracts;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration
{
    public static class ScriptIsolationLevels
    {
        public static ScriptIsolationLevel FullIsolationUnlessDeploymentMutexBypassed(VariableDictionary variables)
        {
            // If bypass is not explicitly set, be safe and use the mutex.
            return variables.GetFlag(SpecialVariables.BypassDeploymentMutex, false)
                ? ScriptIsolationLevel.NoIsolation
                : ScriptIsolationLevel.FullIsolation;
        }

        public static ScriptIsolationLevel GetIsolationLevel(VariableDictionary variables, ScriptIsolationLevel defaultLevel)
        {
            // The flag defaults to true only when defaultLevel is NoIsolation, so an absent
            // variable returns defaultLevel as given. For example, FullIsolation with no variable
            // gives false and thus FullIsolation.
            var bypassMutex = variables.GetFlag(SpecialVariables.BypassDeploymentMutex, defaultLevel == ScriptIsolationLevel.NoIsolation);
            return bypassMutex ? ScriptIsolationLevel.NoIsolation : ScriptIsolationLevel.FullIsolation;
        }
    }
}
