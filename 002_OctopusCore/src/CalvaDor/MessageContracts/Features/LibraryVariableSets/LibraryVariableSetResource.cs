using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.LibraryVariableSets;

/// <summary>
/// A library variable set as the API returns it: its variable set, what it holds and the
/// templates its variables follow.
/// </summary>
public class LibraryVariableSetResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public string VariableSetId { get; set; } = default!;

    public VariableSetContentType ContentType { get; set; }

    public List<ActionTemplateParameterResource> Templates { get; set; } = new();

    public int Version { get; set; }
}
