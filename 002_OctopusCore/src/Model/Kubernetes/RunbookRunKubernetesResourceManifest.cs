/*
 * Ties a stored Kubernetes resource manifest to the runbook run that produced it, adding a
 * RunbookRunId to the shared manifest fields. Both constructors pass those fields unchanged to
 * KubernetesResourceManifest.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes;

public class RunbookRunKubernetesResourceManifest : KubernetesResourceManifest
{
    /// <summary>
    /// Only derived types can call this constructor. It uses the base constructor that leaves
    /// GroupVersionKind null.
    /// </summary>
    protected RunbookRunKubernetesResourceManifest(KubernetesResourceManifestId id,
        string name,
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        MachineId machineId,
        string machineName,
        DeploymentActionId deploymentActionId,
        KubernetesNamespace kubernetesNamespace,
        RunbookRunId runbookRunId) : base(id, name, spaceId, projectId, environmentId, tenantId, machineId, machineName, deploymentActionId, kubernetesNamespace)
    {
        RunbookRunId = runbookRunId;
    }

    /// <summary>
    /// This is the public way to build a runbook-run manifest. The stored RunbookRunId and
    /// groupVersionKind both take part in the base class's unique constraint, so the same resource
    /// in the same run can be stored only once.
    /// </summary>
    public RunbookRunKubernetesResourceManifest(KubernetesResourceManifestId id,
        string name,
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        MachineId machineId,
        string machineName,
        DeploymentActionId deploymentActionId,
        KubernetesNamespace kubernetesNamespace,
        KubernetesGroupVersionKind groupVersionKind,
        RunbookRunId runbookRunId)
        : base(id, name, spaceId, projectId, environmentId, tenantId, machineId, machineName, deploymentActionId, kubernetesNamespace, groupVersionKind)
    {
        RunbookRunId = runbookRunId;
    }

    public RunbookRunId RunbookRunId { get; private set; }
}
