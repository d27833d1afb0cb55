/*
 * Announces that a project was deleted, carrying only its id.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Events;

/// <summary>
/// A project was deleted.
/// </summary>
[MessageContract]
public class ProjectDeletedEvent : IEvent
{
    public ProjectDeletedEvent(ProjectId projectId)
    {
        ProjectId = projectId;
    }

    /// <summary>
    /// Get-only, so the id is fixed at construction.
    /// </summary>
    [Required]
    public ProjectId ProjectId { get; }
}
