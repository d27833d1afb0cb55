/*
 * Holds the latest execution of one project trigger: its owning space, project and trigger, when
 * it ran, whether it completed and invoked its action, a reason, and a polymorphic detail wrapped
 * in a JSON column. RecordNewExecution overwrites all run fields together, so an instance keeps
 * only the most recent run.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.ProjectTrigger;

[SkipAutomaticAuditing]
public class ProjectTriggerExecution : Aggregate, IId, ICanChangeSpace, IAmExcludedFromAuditFilterDocumentTypes
{
    public ProjectTriggerExecution(string id, SpaceId spaceId, ProjectId projectId, ProjectTriggerId projectTriggerId)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        ProjectTriggerId = projectTriggerId;
        // Reason and Json start non-null, so Detail can be read before any run is recorded, though
        // it is null until then.
        Reason = string.Empty;
        Json = new();
    }

    public string Id { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public ProjectId ProjectId { get; private set; }
    public ProjectTriggerId ProjectTriggerId { get; private set; }
    public DateTimeOffset ExecutedAt { get; private set; }
    public bool RanToCompletion { get; private set; }
    public bool ActionInvoked { get; private set; }
    public string Reason { get; private set; }
    /// <summary>
    /// Wrapper persisted as a single column through a JSON value converter.
    /// </summary>
    protected internal record JsonColumn
    {
        public ProjectTriggerExecutionDetail Detail { get; init; }
    }
    protected JsonColumn Json { get; set; }
    [NotMapped]
    public ProjectTriggerExecutionDetail Detail => Json.Detail;

    public void ChangeSpaceId(SpaceId spaceId) => SpaceId = spaceId;

    public void RecordNewExecution(DateTimeOffset executedAt, bool ranToCompletion, string? reason, bool actionInvoked, ProjectTriggerExecutionDetail detail)
    {
        ExecutedAt = executedAt;
        RanToCompletion = ranToCompletion;
        ActionInvoked = actionInvoked;
        // Null and empty reasons both become string.Empty.
        Reason = !string.IsNullOrEmpty(reason) ? reason : string.Empty;
        Ensure.IsNotNull(detail, nameof(Detail));

        // Swaps in a copy of the wrapper holding the new detail instead of mutating the existing
        // one.
        Json = Json with
        {
            Detail = detail
        };
    }
}
