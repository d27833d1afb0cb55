/*
 * Identifies a template's deployment process by slug and Git ref; ProjectTemplateId rebuilds the
 * template identifier from both, while the legacy id keeps only the slug.
 */
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProjectTemplates
{
    public record ProjectTemplateDeploymentProcessIdentifier(ProjectTemplateSlug ProjectTemplateSlug, GitRef GitRef)
        : IProjectTemplateGitId
    {
        public ProjectTemplateIdentifier ProjectTemplateId => new ProjectTemplateIdentifier(GitRef, ProjectTemplateSlug);
        public string ToLegacyStringId()
        {
            return ProjectTemplateSlug.Value;
        }
    }
}
