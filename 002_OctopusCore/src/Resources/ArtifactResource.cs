using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

/// <summary>
/// A file collected during a server task (a deployment's log, a script's output file and the
/// like), as the API shows it: its name, where it came from, the task and log block it belongs to,
/// and who changed it last.
/// </summary>
[MessageContract]
public class ArtifactResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Filename { get; set; } = default!;

    public string? Source { get; set; }

    public string ServerTaskId { get; set; } = default!;

    public DateTimeOffset Created { get; set; }

    public CorrelationId? LogCorrelationId { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
