/*
 * Defines an experimental, system-scoped command that carries a list of deployment steps for a
 * project template at a Git reference, with an optional change description. It is answered with
 * ModifyProjectTemplateDeploymentProcessResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyProjectTemplateDeploymentProcessCommand : ICommand<ModifyProjectTemplateDeploymentProcessCommand, ModifyProjectTemplateDeploymentProcessResponse>, ISystemScoped
{
    protected ModifyProjectTemplateDeploymentProcessCommand()
    {
    }

    /// <summary>
    /// Field initializers run before this body, so the steps argument replaces the default empty
    /// list. The protected constructor keeps that empty list, and ChangeDescription is left for a
    /// setter.
    /// </summary>
    public ModifyProjectTemplateDeploymentProcessCommand(ProjectTemplateSlug slug, GitUnknownRef gitRef, IList<DeploymentStepResource> steps)
    {
        Slug = slug;
        GitRef = gitRef;
        Steps = steps;
    }

    [Required]
    public ProjectTemplateSlug Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Optional]
    public string? ChangeDescription { get; set; }

    [Required]
    public IList<DeploymentStepResource> Steps { get; set; } = new List<DeploymentStepResource>();
}
