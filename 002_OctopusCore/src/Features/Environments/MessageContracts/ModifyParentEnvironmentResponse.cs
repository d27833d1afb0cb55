/*
 * Returns a parent environment after modification, with the same members and constructor as
 * GetParentEnvironmentResponse. The constructor sets the ids, name, slug, sort order,
 * guided-failure flag and deprovisioning rule.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class ModifyParentEnvironmentResponse
{
    protected ModifyParentEnvironmentResponse()
    {
    }
    
    public  ModifyParentEnvironmentResponse(DeploymentEnvironmentId id, SpaceId spaceId,  string name,  string slug, int sortOrder, bool useGuidedFailure, AutomaticDeprovisioningRuleResource automaticDeprovisioningRule)
    {
        Id = id;
        SpaceId = spaceId;
        Name = name;
        Slug = slug;
        SortOrder = sortOrder;
        UseGuidedFailure = useGuidedFailure;
        AutomaticDeprovisioningRule = automaticDeprovisioningRule;
    }

    /// <summary>
    /// Id, SpaceId, Name, Slug and SortOrder can only be changed from inside this type after
    /// construction. UseGuidedFailure, AutomaticDeprovisioningRule and Description keep public
    /// setters.
    /// </summary>
    [Required]
    public DeploymentEnvironmentId Id { get;  private set; }

    [Required]
    public SpaceId SpaceId { get; private set; }

    [Required]
    public string Name { get; private set; }

    [Required]
    public string Slug { get; private set; }

    [Required]
    public int SortOrder { get; private set; }

    /// <summary>
    /// The constructor does not take Description, so it stays null until it is assigned.
    /// </summary>
    [Optional]
    public string? Description { get; set; }

    [Required]
    public bool UseGuidedFailure { get; set; }

    [Required]
    public AutomaticDeprovisioningRuleResource AutomaticDeprovisioningRule { get; set; }
}
