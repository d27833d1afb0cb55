/*
 * Declares a synchronous mapping from a snapshot ProjectTemplateVersion to a
 * ProjectTemplateVersionResource; the version type comes from the Snapshot namespace.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.ProjectTemplates;

namespace Octopus.Core.Features.ProjectTemplates;

public interface ICreateProjectTemplateVersionResourceFromProjectTemplateVersion
{
    ProjectTemplateVersionResource Create(ProjectTemplateVersion version);
}
