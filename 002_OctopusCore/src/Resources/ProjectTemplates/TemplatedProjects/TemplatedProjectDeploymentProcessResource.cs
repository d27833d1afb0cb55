/*
 * A deployment process resource for a project made from a template; it adds the template slug to
 * DeploymentProcessResource, and the constructor sets only that slug.
 */
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.ProjectTemplates.TemplatedProjects
{
    [Experimental]
    public class TemplatedProjectDeploymentProcessResource : DeploymentProcessResource
    {
        public TemplatedProjectDeploymentProcessResource(ProjectTemplateSlug projectTemplateSlug)
        {
            ProjectTemplateSlug = projectTemplateSlug;
        }

        public ProjectTemplateSlug ProjectTemplateSlug { get; set; }
    }
}
