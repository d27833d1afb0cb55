/*
 * Declares a synchronous mapper that builds a TemplatedProjectDeploymentProcessResource from a
 * DeploymentProcess together with a separately supplied ProjectTemplateSlug.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;

public interface ICreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess
{
    TemplatedProjectDeploymentProcessResource Create(DeploymentProcess source, ProjectTemplateSlug templateSlug);
}
