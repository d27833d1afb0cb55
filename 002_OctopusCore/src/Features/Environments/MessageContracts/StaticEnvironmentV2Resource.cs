/*
 * Represents a static environment resource, marked with the Static type. It carries a sort order,
 * guided-failure and dynamic-infrastructure flags, and extension settings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

public class StaticEnvironmentV2Resource : BaseEnvironmentV2Resource
{
    public StaticEnvironmentV2Resource(
        DeploymentEnvironmentId id,
        SpaceId spaceId,
        string slug,
        string name,
        int sortOrder) : base(id, spaceId, slug, name)
    {
        Type = EnvironmentTypes.Static;
        // Starts empty because the property has no setter, so callers add to this list instead of
        // replacing it.
        ExtensionSettings = [];
        SortOrder = sortOrder;
    }

    public int SortOrder { get; private set; }
    public bool UseGuidedFailure { get; set; }
    public bool AllowDynamicInfrastructure { get; set; }
    public List<ExtensionSettingsValues> ExtensionSettings { get; }
}
