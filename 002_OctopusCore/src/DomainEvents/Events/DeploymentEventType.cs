/*
 * Kinds of deployment change, including two kinds of interruption raised during a deployment.
 */
namespace Octopus.Core.DomainEvents.Events
{
    public enum DeploymentEventType
    {
        DeploymentStarted,
        DeploymentResumed,
        DeploymentSucceeded,
        DeploymentFailed,
        ManualInterventionInterruptionRaised,
        GuidedFailureInterruptionRaised
    }
}
