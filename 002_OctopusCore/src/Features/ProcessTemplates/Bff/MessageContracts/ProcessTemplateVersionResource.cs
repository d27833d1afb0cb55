/*
 * Full description of one process template version: its identity, git reference and commit,
 * version string, steps, parameters, icon, publish date and pre-release flag. Both constructors
 * leave Steps and Parameters as empty lists, ready for callers to fill.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ProcessTemplateVersionResource
{
    /// <summary>
    /// Chains to the parameterless constructor so Steps and Parameters start as empty lists before
    /// the other fields are set; without that chaining they would stay null.
    /// </summary>
    public ProcessTemplateVersionResource(ProcessTemplateVersionId id, string name, string slug, string? description, string gitRef, GitCommit gitCommit, string version, IconResource? icon, DateTimeOffset publishedDate, bool isPreRelease) : this()
    {
        Id = id;
        Name = name;
        Slug = slug;
        Description = description;
        GitRef = gitRef;
        GitCommit = gitCommit;
        Version = version;
        Icon = icon;
        PublishedDate = publishedDate;
        IsPreRelease = isPreRelease;
    }

    /// <summary>
    /// Public so serializers can create it; reference properties other than the two lists stay null
    /// until they are set.
    /// </summary>
    public ProcessTemplateVersionResource()
    {
        Steps = new List<DeploymentStepResource>();
        Parameters = new List<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource>();
    }

    public ProcessTemplateVersionId Id { get; set; }
    public string Name { get; set; }
    public string Slug { get; set; }
    public string? Description { get; set; }
    public string GitRef { get; set; }
    public GitCommit GitCommit { get; set; }
    public string Version { get; set; }
    public IList<DeploymentStepResource> Steps { get; set; }
    public IList<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource> Parameters { get; set; }
    public IconResource? Icon { get; set; }
    public DateTimeOffset PublishedDate { get; set; }
    public bool IsPreRelease { get; set; }
}
