/*
 * Records a new worker as a system event, not a user event. It stores the anonymized worker id and
 * the worker's target type.
 */
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class WorkerCreatedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public WorkerCreatedAnalyticsEvent(Worker worker, DateTimeOffset time)
        : base("Worker Created", time)
    {
        // The endpoint's target type id is passed through
        // UseKubernetesAgentInsteadOfKubernetesTentacle before being recorded as "Worker Type".
        var workerType = worker.Endpoint.DeploymentTargetType.Id.UseKubernetesAgentInsteadOfKubernetesTentacle();
        SetAnonymizedEventProperty("Worker Id", worker.Id);
        SetEventProperty("Worker Type", workerType);
    }
}
