/*
 * Defines an experimental, system-scoped command that modifies a project template's variables at a
 * given Git reference. The template is named by slug and the new variables are sent as a list. An
 * optional change description can go with it. It is answered with
 * ModifyProjectTemplateVariableSetResponse.
 */
#nullable enable
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class ModifyProjectTemplateVariableSetCommand : ICommand<ModifyProjectTemplateVariableSetCommand, ModifyProjectTemplateVariableSetResponse>, ISystemScoped
{
    protected ModifyProjectTemplateVariableSetCommand()
    {
    }

    /// <summary>
    /// The constructor fills only the three required values, so ChangeDescription has to be
    /// assigned separately.
    /// </summary>
    public ModifyProjectTemplateVariableSetCommand(GitUnknownRef gitRef, ProjectTemplateSlug templateSlug, IList<ProjectTemplateVariableResource> variables)
    {
        GitRef = gitRef;
        TemplateSlug = templateSlug;
        Variables = variables;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    [Required]
    public ProjectTemplateSlug TemplateSlug { get; set; } = null!;

    [Required]
    public IList<ProjectTemplateVariableResource> Variables { get; set; } = null!;

    /// <summary>
    /// Nullable despite the null! initializer, so it stays null when no description is given.
    /// </summary>
    [Optional]
    public string? ChangeDescription { get; set; } = null!;
}
