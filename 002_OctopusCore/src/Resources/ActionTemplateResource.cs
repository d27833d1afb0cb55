using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

/// <summary>
/// A step template as the API carries it: what it runs, its version, the community template it
/// came from, its packages, Git dependencies, properties and parameters, and, for a template from
/// a step package, the package's version and inputs.
/// </summary>
public class ActionTemplateResource : Resource, IMayBeFromAStepPackageResource
{
    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public string ActionType { get; set; } = default!;

    public int Version { get; set; }

    public string? CommunityActionTemplateId { get; set; }

    public SpaceId SpaceId { get; set; } = default!;

    public PackageReferenceCollectionResource Packages { get; set; } = new();

    public GitDependencyCollectionResource GitDependencies { get; set; } = new([]);

    public IDictionary<string, PropertyValueResource> Properties { get; } = new Dictionary<string, PropertyValueResource>();

    public IList<ActionTemplateParameterResource> Parameters { get; } = new List<ActionTemplateParameterResource>();

    /// <summary>
    /// A step package template's package is its action type.
    /// </summary>
    public string? StepPackageId => ActionType;

    public string? StepPackageVersion { get; set; }

    public StepPackageInputsResource? Inputs { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
