/*
 * Holds the interruption ID and deployment action ID for a manual step.
 */
namespace CalvaDor.Orchestration.Deploy.Manual
{
    public class ManualStepOrchestrationState
    {
        public string InterruptionId { get; set; }
        public string DeploymentActionId { get; set; }
    }
}
