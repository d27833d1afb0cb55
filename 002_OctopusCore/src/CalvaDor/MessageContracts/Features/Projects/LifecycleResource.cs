using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A lifecycle as the API returns it: its phases in order, how long releases and files on
/// deployment targets are kept, and who changed it last.
/// </summary>
public class LifecycleResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Slug { get; set; }

    public string? Description { get; set; }

    public RetentionPeriod? ReleaseRetentionPolicy { get; set; }

    public RetentionPeriod? TentacleRetentionPolicy { get; set; }

    public IList<PhaseResource> Phases { get; } = new List<PhaseResource>();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
