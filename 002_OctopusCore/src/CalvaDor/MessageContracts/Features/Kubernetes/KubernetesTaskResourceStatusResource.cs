using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// The cluster resource statuses recorded for one server task, one entry per step.
/// </summary>
public class KubernetesTaskResourceStatusResource
{
    public List<KubernetesStepStatus> KubernetesStepsStatus { get; set; } = [];
}
