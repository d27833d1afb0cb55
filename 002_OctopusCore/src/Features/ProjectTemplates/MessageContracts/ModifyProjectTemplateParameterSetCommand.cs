/*
 * Defines an experimental, system-scoped command that carries a whole
 * ProjectTemplateParameterSetResource for a template, chosen by slug and Git reference, with an
 * optional change description. It is answered by ModifyProjectTemplateParameterSetResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyProjectTemplateParameterSetCommand : ICommand<ModifyProjectTemplateParameterSetCommand, ModifyProjectTemplateParameterSetResponse>, ISystemScoped
{
    protected ModifyProjectTemplateParameterSetCommand()
    {
    }

    public ModifyProjectTemplateParameterSetCommand(GitUnknownRef gitRef, ProjectTemplateSlug templateSlug, ProjectTemplateParameterSetResource parameterSet)
    {
        GitRef = gitRef;
        TemplateSlug = templateSlug;
        ParameterSet = parameterSet;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public ProjectTemplateSlug TemplateSlug { get; set; }

    [Required]
    public ProjectTemplateParameterSetResource ParameterSet { get; set; }

    /// <summary>
    /// This is not one of the constructor arguments, so a change description has to be assigned
    /// through the setter after construction.
    /// </summary>
    [Optional]
    public string? ChangeDescription { get; set; }
}
