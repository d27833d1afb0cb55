/*
 * Client-facing shape of a process template. Its step and parameter collections start empty and
 * have no setter, so callers fill them in place, as the mapper does with ReplaceAll.
 */
using System.Collections.Generic;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

[MessageContract]
public class ProcessTemplateResource(
    string name,
    string gitRef,
    string slug,
    string? description,
    IconResource? icon
)
{
    /// <summary>
    /// Id is not stored: it is rebuilt on every read from the current GitRef string and Slug, so it
    /// follows any change to either.
    /// </summary>
    public string Id => new ProcessTemplateIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; } = name;
    public string GitRef { get; set; } = gitRef;
    public string Slug { get; set; } = slug;
    public string? Description { get; set; } = description;
    public IList<DeploymentStepResource> Steps { get; } = new List<DeploymentStepResource>();
    public IList<ProcessTemplateParameterResource> Parameters { get; } = new List<ProcessTemplateParameterResource>();
    public IconResource? Icon { get; set; } = icon;
}
