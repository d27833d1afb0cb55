/*
 * Defines an experimental, system-scoped command for replacing a project template's sensitive
 * variables. Unlike ModifyProjectTemplateVariableSetCommand it carries no Git reference, only the
 * template slug, the variables and an optional version. It is answered with
 * ModifyProjectTemplateSensitiveVariableSetResponse.
 */
#nullable enable
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class ModifyProjectTemplateSensitiveVariableSetCommand : ICommand<ModifyProjectTemplateSensitiveVariableSetCommand, ModifyProjectTemplateSensitiveVariableSetResponse>, ISystemScoped
{
    /// <summary>
    /// Parameterless construction leaves both required properties at null until they are assigned
    /// through their setters.
    /// </summary>
    protected ModifyProjectTemplateSensitiveVariableSetCommand()
    {
    }

    public ModifyProjectTemplateSensitiveVariableSetCommand(ProjectTemplateSlug templateSlug, IList<ProjectTemplateVariableResource> variables)
    {
        TemplateSlug = templateSlug;
        Variables = variables;
    }

    [Required]
    public ProjectTemplateSlug TemplateSlug { get; set; } = null!;

    [Required]
    public IList<ProjectTemplateVariableResource> Variables { get; set; } = null!;

    /// <summary>
    /// Optional plain int, so it stays 0 whenever the sender does not set it.
    /// </summary>
    [Optional]
    public int Version { get; set; }
}
