using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// A step template from the community library, as the API shows it: who wrote it, its version,
/// its website and history, the action type, packages, properties and parameters it installs with
/// (or the inputs of its step package), and links to its logo and to installing it.
/// </summary>
public class CommunityActionTemplateResource : Resource, IMayBeFromAStepPackageResource
{
    public string Type { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Author { get; set; }

    public string? Description { get; set; }

    public int Version { get; set; }

    public string? Website { get; set; }

    public string? HistoryUrl { get; set; }

    /// <summary>
    /// A step package's id is the action type it installs, as for action templates.
    /// </summary>
    public string? StepPackageId => Type;

    public string? StepPackageVersion { get; set; }

    public PackageReferenceCollectionResource Packages { get; set; } = new();

    public IDictionary<string, PropertyValueResource> Properties { get; } = new Dictionary<string, PropertyValueResource>();

    public IList<ActionTemplateParameterResource> Parameters { get; } = new List<ActionTemplateParameterResource>();

    public StepPackageInputsResource? Inputs { get; set; }
}
