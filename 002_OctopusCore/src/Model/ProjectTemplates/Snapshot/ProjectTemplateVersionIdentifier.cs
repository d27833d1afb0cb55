/*
 * Record naming one project template version by its slug and version string; the constructor
 * checks only the version with Ensure.IsNotNullOrWhitespace.
 */
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot
{
    public record ProjectTemplateVersionIdentifier
    {
        public ProjectTemplateVersionIdentifier(ProjectTemplateSlug slug, string version)
        {
            Ensure.IsNotNullOrWhitespace(version);
            Slug = slug;
            Version = version;
        }

        public ProjectTemplateSlug Slug { get; init; }
        public string Version { get; init; }
    }
}
