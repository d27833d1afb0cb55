/*
 * Maps a published ProjectTemplateVersion to its API resource. Name, slug, description and icon
 * come from the embedded template, while the ref, commit, version number, publish date, release
 * notes and pre-release flag come from the version itself.
 */
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Git;

namespace Octopus.Core.Features.ProjectTemplates;

public class CreateProjectTemplateVersionResourceFromProjectTemplateVersion : ICreateProjectTemplateVersionResourceFromProjectTemplateVersion
{
    readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

    public CreateProjectTemplateVersionResourceFromProjectTemplateVersion(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
    {
        this.stepResourceCreator = stepResourceCreator;
    }

    public ProjectTemplateVersionResource Create(ProjectTemplateVersion version)
    {
        var icon = version.ProjectTemplate.Icon is null
            ? null
            : new CalvaDor.MessageContracts.Features.Icons.IconResource(version.ProjectTemplate.Icon.Id, version.ProjectTemplate.Icon.Color);

        // Unlike the template resource, the ref is passed as its raw Value instead of a canonical
        // name, the version number is rendered with ToString, and the final collection is always
        // empty.
        return new ProjectTemplateVersionResource(
            version.Id,
            version.ProjectTemplate.Name,
            version.ProjectTemplate.Slug.Value,
            version.ProjectTemplate.Description,
            version.GitRef.Value,
            version.GitCommit,
            version.Version.ToString(),
            version.PublishedDate,
            version.ReleaseNotes,
            version.IsPreRelease,
            icon,
            []);
    }
}
