/*
 * Declares a synchronous mapper that turns one ProjectTemplateDeploymentProcess model into its
 * ProjectTemplateDeploymentProcessResource.
 */
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources.ProjectTemplates;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;

public interface ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess
{
    ProjectTemplateDeploymentProcessResource Create(ProjectTemplateDeploymentProcess source);
}
