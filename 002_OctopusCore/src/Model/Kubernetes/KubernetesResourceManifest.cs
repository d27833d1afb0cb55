/*
 * Abstract base for a Kubernetes resource manifest captured during a deployment or runbook run,
 * where a derived type adds the execution id. It records where the resource was applied: space,
 * project, environment, tenant, machine, step action, namespace and, optionally,
 * group-version-kind. The manifest content is not a property here; each record points at an
 * encrypted attachment whose key is built from its Id, and GetManifestAttachmentKey passes that
 * same key on. The unique constraint allows one manifest per resource name, namespace,
 * group-version-kind, machine and action within one execution.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using Newtonsoft.Json;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes;

[SkipAutomaticAuditing]
[TableAttribute("KubernetesResourceManifest")]
[UniqueConstraint("KubernetesResourceManifestUniqueHashColumn",
    "A Kubernetes manifest already exists for this resource for this Deployment or Runbook Run.",
    nameof(SpaceId), "ExecutionType", "DeploymentId", "RunbookRunId",
    nameof(MachineId), nameof(DeploymentActionId), nameof(Name), nameof(KubernetesNamespace),
    nameof(GroupVersionKind))]
public abstract class KubernetesResourceManifest : IDocument<KubernetesResourceManifestId>, INamed, ICanChangeSpace, IMayHaveSpace, IHaveEncryptedAttachments,
    IHaveKubernetesManifest
{
    /// <summary>
    /// Used by derived constructors that have no group-version-kind. It sets GroupVersionKind to
    /// null, so the extension checks on it return false.
    /// </summary>
    protected KubernetesResourceManifest(KubernetesResourceManifestId id,
        string name,
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        MachineId machineId,
        string machineName,
        DeploymentActionId deploymentActionId,
        KubernetesNamespace kubernetesNamespace)
    {
        Id = id;
        Name = name;
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
        MachineId = machineId;
        MachineName = machineName;
        DeploymentActionId = deploymentActionId;
        KubernetesNamespace = kubernetesNamespace;
        GroupVersionKind = null;
    }

    /// <summary>
    /// Makes the same assignments as the constructor above, except that the supplied
    /// group-version-kind is stored.
    /// </summary>
    protected KubernetesResourceManifest(KubernetesResourceManifestId id,
        string name,
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        MachineId machineId,
        string machineName,
        DeploymentActionId deploymentActionId,
        KubernetesNamespace kubernetesNamespace,
        KubernetesGroupVersionKind groupVersionKind)
    {
        Id = id;
        Name = name;
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
        MachineId = machineId;
        MachineName = machineName;
        DeploymentActionId = deploymentActionId;
        KubernetesNamespace = kubernetesNamespace;
        GroupVersionKind = groupVersionKind;
    }

    public KubernetesResourceManifestId? Id { get; private set; }
    public string Name { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public ProjectId ProjectId { get; private set; }
    public DeploymentEnvironmentId EnvironmentId { get; private set; }
    public TenantId TenantId { get; private set; }
    public MachineId MachineId { get; private set; }
    public string MachineName { get; private set; }
    public DeploymentActionId DeploymentActionId { get; private set; }
    public KubernetesNamespace KubernetesNamespace { get; private set; }
    public KubernetesGroupVersionKind? GroupVersionKind { get; private set; }

    /// <summary>
    /// Only the space can change after construction; every other field keeps its constructor value.
    /// </summary>
    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Excluded from JSON and from the database mapping. It is computed on each read and always
    /// holds exactly one reference: the manifest's own attachment.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public IEnumerable<AttachmentReference> AttachmentReferences => new[] { GetAttachmentReference() };

    /// <summary>
    /// Builds the key by joining the directory name and the Id value with the platform path
    /// separator; for example, Id value M-1 gives KubernetesResourceManifests/M-1 on Linux. Id must
    /// be set first.
    /// </summary>
    public AttachmentReference GetAttachmentReference()
    {
        return new AttachmentReference
        {
            Key = Path.Combine(EncryptedAttachmentDirectoryName, Id!.Value)
        };
    }

    public static string EncryptedAttachmentDirectoryName => "KubernetesResourceManifests";

    public ManifestAttachmentKey GetManifestAttachmentKey()
    {
        return ManifestAttachmentKey.ForAttachmentStoreOnly(GetAttachmentReference().Key);
    }
}
