/*
 * Persisted state for script actions, adding nothing to the shared tentacle action data.
 */
using CalvaDor.Orchestration.Deploy.Steps;

namespace CalvaDor.Orchestration.Deploy.Script
{
    public class ScriptActionOrchestrationData : TentacleActionOrchestrationData
    {
    }
}
