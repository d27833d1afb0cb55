/*
 * Maps one deployment step to its resource. Its condition, start trigger and package requirement
 * enums are converted by member name, its properties are copied and each action is mapped in
 * source order through the action creator.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Web.Mapping;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    /// <summary>
    /// Shared by every process mapper in this group, which hand it each step in turn.
    /// </summary>
    public class CreateDeploymentStepResourceFromDeploymentStep : ICreateDeploymentStepResourceFromDeploymentStep
    {
        private readonly ICreateDeploymentActionResourceFromDeploymentAction actionResourceCreator;

        public CreateDeploymentStepResourceFromDeploymentStep(ICreateDeploymentActionResourceFromDeploymentAction actionResourceCreator)
        {
            this.actionResourceCreator = actionResourceCreator;
        }

        /// <summary>
        /// The three enums go through ToString and ToEnum, so each model enum needs a member with
        /// the same name in its resource enum.
        /// </summary>
        public DeploymentStepResource Create(DeploymentStep source)
        {
            var stepResource = new DeploymentStepResource
            {
                Id = source.Id,
                Name = source.Name,
                Slug = source.Slug,
                Condition = source.Condition.ToString().ToEnum<DeploymentStepCondition>(),
                StartTrigger = source.StartTrigger.ToString().ToEnum<DeploymentStepStartTrigger>(),
                PackageRequirement = source.PackageRequirement.ToString().ToEnum<DeploymentStepPackageRequirement>()
            };
            stepResource.Properties.AddRange(source.Properties.MapToResources());
            // Each action goes through the action creator, which may upgrade step package versions
            // and resolve tenant tag names along the way.
            stepResource.Actions.ReplaceAll(source.Actions.Select(a => actionResourceCreator.Create(a)));
            return stepResource;
        }
    }
}
