/*
 * Command to switch a project to version-controlled storage, carrying Git persistence settings and
 * a change description for one space. Besides the attribute checks, it implements
 * IValidatableObject, and its Validate adds a rule on the settings' base path. Validate is an
 * iterator, so it yields either no result or one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class ConvertProjectToVersionControlledCommand : ICommand<ConvertProjectToVersionControlledCommand, ConvertProjectToVersionControlledResponse>, IValidatableObject, ISpaceScoped
{
    protected ConvertProjectToVersionControlledCommand()
    {
    }

    public ConvertProjectToVersionControlledCommand(SpaceId spaceId, ProjectId projectId, GitPersistenceSettingsResource versionControlSettings, string changeDescription)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        VersionControlSettings = versionControlSettings;
        ChangeDescription = changeDescription;
    }
    
    [Optional]
    [Obsolete("Please use ChangeDescription instead.")]
    public string? CommitMessage { get => ChangeDescription; set => ChangeDescription = value; }
    
    [Required]
    public string ChangeDescription { get; set; } = null!;
    
    [Required]
    public SpaceId SpaceId { get; set; } = null!;
    
    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitPersistenceSettingsResource VersionControlSettings { get; set; } = null!;
    
    [Optional]
    public string? InitialCommitBranchName { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A null settings object gives a null path and skips the rule, leaving that case to the
        // Required check on VersionControlSettings.
        var basePath = VersionControlSettings?.BasePath.Value;
        // Prefix test: ".octopus/app" passes, while "config/.octopus" yields the error below.
        if (basePath != null && !basePath.StartsWith(".octopus"))
        {
            yield return new ValidationResult("Octopus config must be placed in the .octopus base path.");
        }
    }
}
