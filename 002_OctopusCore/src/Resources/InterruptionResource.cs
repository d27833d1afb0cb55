using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

/// <summary>
/// An interruption as the API shows it: the form waiting for an answer, who may answer it, and whether
/// the current user has taken responsibility for it.
/// </summary>
public class InterruptionResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Title { get; set; } = default!;

    public DateTimeOffset Created { get; set; }

    public bool IsPending { get; set; }

    public Form Form { get; set; } = new();

    public ReferenceCollection RelatedDocumentIds { get; set; } = new();

    public ReferenceCollection ResponsibleTeamIds { get; set; } = new();

    public string? ResponsibleUserId { get; set; }

    public bool CanTakeResponsibility { get; set; }

    public bool HasResponsibility { get; set; }

    public string TaskId { get; set; } = default!;

    public string? CorrelationId { get; set; }

    public bool IsLinkedToOtherInterruption { get; set; }

    public InterruptionType Type { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
