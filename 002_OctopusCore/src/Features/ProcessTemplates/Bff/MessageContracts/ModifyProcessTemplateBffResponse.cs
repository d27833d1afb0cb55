/*
 * Response returning a process template after a modify command, together with the
 * ProcessTemplateResource type that several responses share. The resource keeps its git reference
 * as a string and derives Id on each read by converting it with ToGitRef and combining it with the
 * slug through ProcessTemplateIdentifier.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ModifyProcessTemplateBffResponse : IResponse
{
    protected ModifyProcessTemplateBffResponse()
    {
    }

    public ModifyProcessTemplateBffResponse(ProcessTemplateResource resource)
    {
        Resource = resource;
    }

    [Required]
    public ProcessTemplateResource Resource { get; set; }
}

public class ProcessTemplateResource
{
    public ProcessTemplateResource(string name, string gitRef, string slug, string? description, IconResource? icon)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
    }

    /// <summary>
    /// Computed, not stored, so changing GitRef or Slug changes Id on its next read.
    /// </summary>
    public string Id => new ProcessTemplateIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; }
    public string GitRef { get; set; }
    public string Slug { get; set; }
    public string? Description { get; set; }
    public IconResource? Icon { get; set; }
    /// <summary>
    /// Get-only lists start empty and are filled by adding to them, since they cannot be replaced.
    /// </summary>
    public IList<DeploymentStepResource> Steps { get; } = new List<DeploymentStepResource>();

    public IList<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource> Parameters { get; } = new List<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource>();
}
