using System;
using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// The cluster objects one step touched, and when any of them was last updated.
/// </summary>
public class KubernetesStepStatus
{
    public string StepName { get; set; } = string.Empty;

    public DateTimeOffset LastUpdated { get; set; }

    public List<KubernetesObjectStatus> KubernetesObjects { get; set; } = [];
}
