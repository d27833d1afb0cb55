/*
 * Maps a process element to its API resource. Deployment steps go through the injected step
 * resource creator. Process template usages are built here from their name, template slug, upgrade
 * constraint, mapped parameters and disabled flag, with the id and slug set after construction.
 */
using System;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public static class ProcessElementExtensionMethods
    {
        public static ProcessElementResource ToProcessElementResource(this IProcessElement processElement, ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
        {
            switch (processElement)
            {
                case DeploymentStep step:
                    return stepResourceCreator.Create(step);
                case ProcessTemplateUsage processTemplateUsage:
                    return new ProcessTemplateUsageResource(processTemplateUsage.Name,
                            processTemplateUsage.ProcessTemplateSlug,
                            processTemplateUsage.UpgradeConstraint,
                            processTemplateUsage.MapParametersToResources(),
                            processTemplateUsage.IsDisabled)
                        {
                            Id = processTemplateUsage.Id,
                            Slug = processTemplateUsage.Slug
                        };
                default:
                    // An element of any other type throws instead of producing a resource.
                    throw new ArgumentOutOfRangeException("Unknown process element type: " + processElement.GetType().Name);
            }
        }
    }
}
