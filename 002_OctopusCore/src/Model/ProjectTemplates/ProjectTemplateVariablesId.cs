/*
 * Identifies a project template's variables by its slug and Git reference, and exposes the pair as
 * a project template identifier.
 */
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProjectTemplates;

public record ProjectTemplateVariablesId : IProjectTemplateGitId
{
    public ProjectTemplateVariablesId(ProjectTemplateSlug ProjectTemplateSlug, GitRef GitRef)
    {
        this.ProjectTemplateSlug = ProjectTemplateSlug;
        this.GitRef = GitRef;
    }

    public ProjectTemplateSlug ProjectTemplateSlug { get; init; }
    public GitRef GitRef { get; init; }

    public ProjectTemplateIdentifier ProjectTemplateId => new(GitRef, ProjectTemplateSlug);

    /// <summary>
    /// The string form keeps only the slug, so two ids that differ only in Git reference give the
    /// same string.
    /// </summary>
    public string ToLegacyStringId()
    {
        return ProjectTemplateSlug.Value;
    }
}
