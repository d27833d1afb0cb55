/*
 * Minimal project group entry: Name starts as an empty string and SpaceId is nullable.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

public class ProjectGroupLookup
{
    public string Id { get; set; }
    public SpaceId? SpaceId { get; set; }
    public string Name { get; set; } = "";
}
