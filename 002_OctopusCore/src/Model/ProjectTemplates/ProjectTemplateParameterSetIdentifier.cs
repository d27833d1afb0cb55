/*
 * Identifies a parameter set by template slug and Git ref, and converts it to related identifier
 * forms.
 */
using Octopus.Core.Features.PlatformHub.MessageContracts;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ProjectTemplates;

public record ProjectTemplateParameterSetIdentifier(ProjectTemplateSlug ProjectTemplateSlug, GitRef GitRef) : IProjectTemplateGitId
{
    /// <summary>
    /// The same two parts, passed in the template identifier's constructor order.
    /// </summary>
    public ProjectTemplateIdentifier ProjectTemplateId => new(GitRef, ProjectTemplateSlug);

    /// <summary>
    /// Drops the Git ref, so sets for one slug on different refs give the same string.
    /// </summary>
    public string ToLegacyStringId() => ProjectTemplateSlug.Value;
}
