/*
 * Maps a project template's deployment process to its resource. Ordered process elements are
 * reduced to deployment steps: plain steps pass through and template usages are converted by
 * ProcessStepMapper. Each step is then mapped by the step creator. The result carries the template
 * slug, git ref, id and audit fields, and gets no links.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Web.Mapping;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources.ProjectTemplates;

namespace Octopus.Core.Mapping.Mappings.Projects
{
    public class CreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess : ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess
    {
        private readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

        public CreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
        {
            this.stepResourceCreator = stepResourceCreator;
        }

        /// <summary>
        /// The resource receives only Id, LastModifiedOn and LastModifiedBy besides its constructor
        /// arguments, and no Version, SpaceId or links are set.
        /// </summary>
        public ProjectTemplateDeploymentProcessResource Create(ProjectTemplateDeploymentProcess source)
        {
            var metadata = source.GetMetadata();

            // Any element that is neither a DeploymentStep nor a ProcessTemplateUsage throws
            // InvalidOperationException naming its runtime type, which aborts the whole mapping.
            var steps = source.GetOrderedProcessElements()
                .Select(e =>
                        e switch
                        {
                            DeploymentStep s => s,
                            ProcessTemplateUsage u => ProcessStepMapper.MapProcessTemplateUsageToDeploymentStep(u),
                            _ => throw new InvalidOperationException("Unexpected process element type: " + e.GetType().Name),
                        })
                .Select(step => stepResourceCreator.Create(step))
                .ToList();

            // The template slug and git ref come from the process id, which therefore identifies
            // both the template and the branch or ref being read.
            return new ProjectTemplateDeploymentProcessResource(source.Id.ProjectTemplateSlug, source.Id.GitRef, steps)
            {
                Id = source.Id.ToLegacyStringId(),
                LastModifiedOn = metadata.LastModifiedOn,
                LastModifiedBy = metadata.LastModifiedBy,
            };
        }
    }
}
