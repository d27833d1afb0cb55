/*
 * Defines an experimental, system-scoped command that modifies a project template, identified by
 * slug and Git reference. It carries a name, an optional description and icon, an optional change
 * description and a list of deployment steps, and its result type is
 * ModifyProjectTemplateResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyProjectTemplateCommand : ICommand<ModifyProjectTemplateCommand, ModifyProjectTemplateResponse>, ISystemScoped
{
    protected ModifyProjectTemplateCommand()
    {
    }

    public ModifyProjectTemplateCommand(ProjectTemplateSlug slug, GitUnknownRef gitRef, string name, string description, IconResource icon, string? changeDescription)
    {
        Slug = slug;
        GitRef = gitRef;
        Name = name;
        Description = description;
        Icon = icon;
        ChangeDescription = changeDescription;
    }

    [Required]
    public ProjectTemplateSlug Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    /// <summary>
    /// Nullable and optional even though the constructor's icon parameter is not, so commands built
    /// through setters may leave it out.
    /// </summary>
    [Optional]
    public IconResource? Icon { get; set; }

    [Optional]
    public string? ChangeDescription { get; set; }

    /// <summary>
    /// Neither constructor sets this, so it starts as an empty list and is empty rather than null
    /// unless a caller assigns something else.
    /// </summary>
    [Required]
    public IList<DeploymentStepResource> Steps { get; set; } = new List<DeploymentStepResource>();
}
