/*
 * Carries a request to create an action template in a space and expects a
 * CreateActionTemplateResponse. Name and action type are required. The description, version,
 * community template link, packages, properties, parameters, step package data and Git
 * dependencies are optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class CreateActionTemplateCommand: ICommand<CreateActionTemplateCommand, CreateActionTemplateResponse>, ISpaceScoped
{
    protected CreateActionTemplateCommand()
    {
    }

    public CreateActionTemplateCommand(SpaceId spaceId, string name, string actionType)
    {
        SpaceId = spaceId;
        Name = name;
        ActionType = actionType;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    /// <summary>
    /// Name must be present and must also satisfy the Name and PathSegment attribute rules. If it
    /// is missing, the given message is reported.
    /// </summary>
    [Required(ErrorMessage = "Please provide a name for the template.")]
    [Name]
    [PathSegment]
    public string Name { get; set; }
    [Optional]
    public string? Description { get; set; }
    [Required(ErrorMessage = "Please provide an action type.")]
    public string ActionType { get; set; }
    /// <summary>
    /// When Version is supplied it must be zero or greater. A null value passes, because a Range
    /// check treats null as valid.
    /// </summary>
    [Optional]
    [Range(0, int.MaxValue)]
    public int? Version { get; set; }
    [Optional]
    public CommunityActionTemplateId? CommunityActionTemplateId { get; set; }
    [Optional] public PackageReferenceCollectionResource? Packages { get; set; }

    [Optional]
    public IDictionary<string, PropertyValueResource>? Properties { get; set; }

    [Optional]
    public IList<ActionTemplateParameterResource>? Parameters { get; set; }

    [Optional]
    public string? StepPackageVersion { get; set; }

    [Optional]
    public StepPackageInputsResource? Inputs { get; set; }

    /// <summary>
    /// Defaults to a collection built from an empty list, so unlike the other optional members it
    /// is not null by default.
    /// </summary>
    [Optional]
    public GitDependencyCollectionResource GitDependencies { get; set; } =
        new([]);
}
