/*
 * Classifies deployment events: only DeploymentSucceeded and DeploymentFailed count as completion,
 * and every other event type returns false.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.ExtensionMethods
{
    public static class DeploymentEventExtensionMethods
    {
        public static bool IsDeploymentCompletionEvent(this DeploymentEvent e)
        {
            switch (e.EventType)
            {
                case DeploymentEventType.DeploymentSucceeded:
                case DeploymentEventType.DeploymentFailed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
