/*
 * Holds the inputs for creating a parent environment. Space and name are fixed at construction,
 * and the rest are optional: a null slug is derived from the name and a null rule becomes the
 * default.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments;

public class ParentEnvironmentCreatorParameters
{
    public ParentEnvironmentCreatorParameters(SpaceId spaceId, string name)
    {
        SpaceId = spaceId;
        Name = name;
    }

    public SpaceId SpaceId { get; private set; }

    public string Name { get; private set; }

    public string? Slug { get; set; }

    public string? Description { get; set; }

    public bool UseGuidedFailure { get; set; }

    public AutomaticDeprovisioningRuleResource? AutomaticDeprovisioningRule { get; set; }
}
