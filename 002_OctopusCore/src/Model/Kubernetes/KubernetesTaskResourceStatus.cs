/*
 * Stores the state of one Kubernetes resource for a server task action on a target machine. The
 * constructor fixes the identity and location fields; afterwards the Change methods and
 * MarkAsRemoved alter only status, data, check count, space and the removed flag. The unique
 * constraint allows one row per action, task, target and space. The entity configuration makes
 * DataVersion a row version, so two concurrent updates of the same row conflict instead of one
 * silently overwriting the other.
 */
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Kubernetes;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Kubernetes;

[UniqueConstraint("KubernetesTaskResourceStatusUniqueness",
    "A kubernetes task resource status with the discriminators data already exists.",
    nameof(ActionId), nameof(TaskId), nameof(TargetId), nameof(SpaceId))]
[SkipAutomaticAuditing]
public class KubernetesTaskResourceStatus : Aggregate, ICanChangeSpace, IMayHaveSpace, IId<KubernetesTaskResourceStatusId>,
    ICanBePersisted
{
    /// <summary>
    /// CheckCount and Removed are first set here. Later, ChangeCheckCount takes a newer report's
    /// count, and MarkAsRemoved turns Removed on and never back off.
    /// </summary>
    public KubernetesTaskResourceStatus(KubernetesTaskResourceStatusId id, SpaceId spaceId, string name, ServerTaskId taskId, MachineId targetId,
        string clusterName, string actionId, string stepName, string uuId, string kind, string group, string @namespace, string status, string data, int checkCount, bool removed)
    {
        Id = id;
        SpaceId = spaceId;
        Name = name;
        TaskId = taskId;
        TargetId = targetId;
        ClusterName = clusterName;
        ActionId = actionId;
        StepName = stepName;
        UuId = uuId;
        Kind = kind;
        Group = group;
        Namespace = @namespace;
        Status = status;
        Data = data;
        CheckCount = checkCount;
        Removed = removed;
    }

    public KubernetesTaskResourceStatusId Id { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public ServerTaskId TaskId { get; private set; }
    public MachineId TargetId { get; private set; }
    public string ActionId { get; private set; }
    public string StepName { get; private set; }
    public string UuId { get; private set; }
    public string Name { get; private set; }
    public string ClusterName { get; private set; }
    public string Kind { get; private set; }
    public string Group { get; private set; }
    public string Namespace { get; private set; }
    public string Status { get; private set; }
    public string Data { get; private set; }
    public int CheckCount { get; private set; }
    public bool Removed { get; private set; }

    /// <summary>
    /// Overwrites the status without checking its value; the earlier status is not kept.
    /// </summary>
    public void ChangeStatus(string status)
    {
        Status = status;
    }

    public void ChangeData(string data)
    {
        Data = data;
    }

    /// <summary>
    /// Replaces rather than adds: passing 3 after 5 leaves CheckCount at 3.
    /// </summary>
    public void ChangeCheckCount(int checkCount)
    {
        CheckCount = checkCount;
    }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    public void MarkAsRemoved()
    {
        Removed = true;
    }
}

public class KubernetesTaskResourceStatusEntityTypeConfiguration : IEntityTypeConfiguration<KubernetesTaskResourceStatus>
{
    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<KubernetesTaskResourceStatus> builder)
    {

        // DataVersion comes from the Aggregate base. As a row version, the database generates it
        // and Entity Framework checks it on update, raising a concurrency error if the row changed
        // since it was loaded.
        builder.Property(x => x.DataVersion).IsRowVersion();
    }
}
