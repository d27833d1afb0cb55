using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.AutoDeployQueueItem;

/// <summary>
/// Auditing is skipped for this queue entry.
/// </summary>
[SkipAutomaticAuditing]
public sealed class AutoDeployQueueItem : IId, ICanBePersisted
{
    // ReSharper disable once UnusedMember.Local
    // Used by EF Core when materializing from the DB.
    private AutoDeployQueueItem(string id, JsonColumn json)
    {
        Id = id;
        Json = json;
    }

    public AutoDeployQueueItem(AutoDeployKey key, string id, string targetId, ReferenceCollection triggerIds)
    {
        Id = id;

        // Id is assigned before validation, but it is not checked itself.
        if (key is null) throw new ArgumentException(nameof(key));
        if (key.EnvironmentId is null) throw new ArgumentException(nameof(key.EnvironmentId));
        if (key.ProjectId is null) throw new ArgumentException(nameof(key.ProjectId));
        if (string.IsNullOrEmpty(targetId)) throw new ArgumentException(nameof(targetId));
        // An item needs at least one trigger; a null or empty collection is rejected.
        if (triggerIds is null || triggerIds.Count == 0) throw new ArgumentException(nameof(triggerIds));

        Json = new JsonColumn(key, targetId, triggerIds);
    }

    public string Id { get; private init; }

    [NotMapped]
    public AutoDeployKey Key => Json.Key;

    [NotMapped]
    public string TargetId => Json.TargetId;

    [NotMapped]
    public ReferenceCollection TriggerIds => Json.TriggerIds;

    [NotMapped]
    JsonColumn Json { get; init; }

    /// <summary>
    /// These details are written to the database as JSON in a single column.
    /// We don't need to index or search by them, so we don't need more granular columns.
    /// We also then don't need to add a migration if we change these details.
    /// </summary>
    internal sealed class JsonColumn
    {
        public JsonColumn(AutoDeployKey key,
            string targetId,
            ReferenceCollection triggerIds)
        {
            Key = key;
            TargetId = targetId;
            TriggerIds = triggerIds;
        }

        public AutoDeployKey Key { get; }
        public string TargetId { get; }
        public ReferenceCollection TriggerIds { get; }
    }
}
