/*
 * Declares a synchronous mapping from a ProjectTemplate model to its ProjectTemplateResource
 * representation.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ProjectTemplates;

public interface ICreateProjectTemplateResourceFromProjectTemplate
{
    ProjectTemplateResource Create(ProjectTemplate projectTemplate);
}
