using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

/// <summary>
/// One step template in the step library search: a built-in step, a step package, a process
/// template or an installed template (possibly from the community library, in which case it may
/// have an update). Type is the action type the step runs as; Links holds its logo.
/// </summary>
public class ActionTemplateSearchResource : Resource
{
    public SpaceId? SpaceId { get; set; }

    public string Type { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Version { get; set; }

    public string? Description { get; set; }

    public string? Keywords { get; set; }

    public List<string> Categories { get; set; } = new();

    public List<string>? Features { get; set; }

    public bool IsInstalled { get; set; }

    public bool IsBuiltIn { get; set; }

    public bool Prerelease { get; set; }

    public bool HasUpdate { get; set; }

    public string? CommunityActionTemplateId { get; set; }
}
