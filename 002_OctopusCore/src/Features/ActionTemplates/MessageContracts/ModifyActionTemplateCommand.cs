/*
 * Command contract for changing an action template in a space, answered with
 * ModifyActionTemplateResponse. Space, id and name are required and come from the public
 * constructor. Description, packages, properties, parameters, step package version, inputs and git
 * dependencies are optional, and a caller assigns them separately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class ModifyActionTemplateCommand : ICommand<ModifyActionTemplateCommand, ModifyActionTemplateResponse>
{
    protected ModifyActionTemplateCommand(){}
    public ModifyActionTemplateCommand(SpaceId spaceId, ActionTemplateId id, string name)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ActionTemplateId Id { get; set; }
    
    /// <summary>
    /// Required on a string rejects null and, by default, empty strings too; either case reports
    /// the custom message given here.
    /// </summary>
    [Required(ErrorMessage = "Please provide a name for the template.")]
    public string Name { get; set; }
    
    [Optional]
    public string? Description { get; set; }
    
    [Optional]
    public PackageReferenceCollectionResource? Packages { get; set; }
    
    [Optional]
    public IDictionary<string, PropertyValueResource>? Properties { get; set; }
    
    [Optional]
    public IList<ActionTemplateParameterResource>? Parameters { get; set; }
    
    [Optional]
    public string? StepPackageVersion { get; set; }
    
    [Optional]
    public StepPackageInputsResource? Inputs { get; set; }
    
    /// <summary>
    /// The only optional member with a non-null default, an empty collection. The other optional
    /// members stay null when left out.
    /// </summary>
    [Optional]
    public GitDependencyCollectionResource GitDependencies { get; set; } = new(Array.Empty<GitDependencyResource>());
}
