/*
 * Defines the shared shape of version-two environment resources and the parent-environment
 * variant. The base constructor fixes the identity fields (id, space, slug, name) behind private
 * setters, while description, custom fields and tags remain freely settable.
 * ParentEnvironmentV2Resource stamps itself with the Parent type and adds a sort order and a
 * guided-failure flag.
 */
using System.Collections.Generic;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Environments.Settings.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

public class BaseEnvironmentV2Resource
{
    public BaseEnvironmentV2Resource(
        DeploymentEnvironmentId id,
        SpaceId spaceId,
        string slug,
        string name)
    {
        Id = id;
        SpaceId = spaceId;
        Slug = slug;
        Name = name;
    }

    public DeploymentEnvironmentId Id { get; private set; }
    /// <summary>
    /// Only subclass constructors assign this, so a direct instance of the base class leaves it
    /// null.
    /// </summary>
    public EnvironmentType Type { get; protected set; }
    public SpaceId SpaceId { get; private set; }
    public string Slug { get; private set; }
    public string Name { get; private set; }
    public string Description { get; set; }
    public IList<CustomFieldValueSelectionResource> CustomFields { get; set; }
    public List<string> EnvironmentTags { get; set; }
}

public class ParentEnvironmentV2Resource : BaseEnvironmentV2Resource
{
    public ParentEnvironmentV2Resource(
        DeploymentEnvironmentId id,
        SpaceId spaceId,
        string slug,
        string name,
        int sortOrder,
        bool useGuidedFailure) : base(id, spaceId, slug, name)
    {
        Type = EnvironmentTypes.Parent;
        SortOrder = sortOrder;
        UseGuidedFailure = useGuidedFailure;
    }

    public int SortOrder { get; private set; }
    public bool UseGuidedFailure { get; set; }
}
