/*
 * Ties a stored Kubernetes resource manifest to the deployment that produced it, adding a
 * DeploymentId to the shared manifest fields. Both constructors pass every common field straight
 * to KubernetesResourceManifest and then record the deployment. They differ only in whether a
 * group-version-kind is supplied; the protected one leaves it null through the base constructor.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes;

public class DeploymentKubernetesResourceManifest : KubernetesResourceManifest
{
    /// <summary>
    /// Only derived types can call this constructor. It uses the base constructor that sets
    /// GroupVersionKind to null.
    /// </summary>
    protected DeploymentKubernetesResourceManifest(KubernetesResourceManifestId id,
        string name,
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        MachineId machineId,
        string machineName,
        DeploymentActionId deploymentActionId,
        KubernetesNamespace kubernetesNamespace,
        DeploymentId deploymentId)
        : base(
            id,
            name,
            spaceId,
            projectId,
            environmentId,
            tenantId,
            machineId,
            machineName,
            deploymentActionId,
            kubernetesNamespace)
    {
        DeploymentId = deploymentId;
    }

    /// <summary>
    /// This is the public way to build a deployment manifest. groupVersionKind is stored as given
    /// and, together with DeploymentId, is part of the base class's unique constraint.
    /// </summary>
    public DeploymentKubernetesResourceManifest(KubernetesResourceManifestId id,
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
        DeploymentId deploymentId)
        : base(
            id,
            name,
            spaceId,
            projectId,
            environmentId,
            tenantId,
            machineId,
            machineName,
            deploymentActionId,
            kubernetesNamespace, groupVersionKind)
    {
        DeploymentId = deploymentId;
    }

    public DeploymentId DeploymentId { get; private set; }
}
