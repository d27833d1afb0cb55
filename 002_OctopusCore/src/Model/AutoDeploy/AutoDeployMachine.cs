/*
 * Pairs a deployment target with the set of events that caused it to be considered for
 * auto-deploy.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace Octopus.Core.Model.AutoDeploy;

public class AutoDeployMachine
{
    private readonly HashSet<Event> triggeredByEvents;

    public AutoDeployMachine(DeploymentTarget deploymentTarget, HashSet<Event> triggeredByEvents)
    {
        DeploymentTarget = deploymentTarget;
        // The caller's HashSet is stored as is, so later changes the caller makes to that set show
        // through TriggeredByEvents.
        this.triggeredByEvents = triggeredByEvents;
    }

    public DeploymentTarget DeploymentTarget { get; }
    public IReadOnlyCollection<Event> TriggeredByEvents => triggeredByEvents;
}
