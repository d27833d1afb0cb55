/*
 * Identifies project template variables by template slug and Git ref. The legacy string id keeps
 * only the slug, so identifiers on different refs share one legacy id.
 */
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProjectTemplates;

public record ProjectTemplateVariablesIdentifier(ProjectTemplateSlug ProjectTemplateSlug,GitRef GitRef) : IProjectTemplateGitId, IGitId, IPersistenceTypedId
{
    public ProjectTemplateIdentifier ProjectTemplateId => new ProjectTemplateIdentifier(GitRef, ProjectTemplateSlug);

    public string ToLegacyStringId() => ProjectTemplateSlug.Value;
}
