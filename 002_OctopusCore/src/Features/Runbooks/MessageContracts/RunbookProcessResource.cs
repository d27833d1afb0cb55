/*
 * Holds a runbook process as an editable list of deployment steps. It offers helpers that find,
 * add, update, remove and clear steps by name. The step list is created empty by the constructor,
 * and subclasses can replace it through the protected setter.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    public class RunbookProcessResource : Resource<string>, IProcessResource, IHaveSpaceResource
    {
        public RunbookProcessResource()
        {
            Steps = new List<DeploymentStepResource>();
        }

        public string RunbookId { get; set; }
        
        public ProjectId ProjectId { get; set; }

        public IList<DeploymentStepResource> Steps { get; protected set; }

        [Required]
        public int Version { get; set; }
        public string LastSnapshotId { get; set; }

        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The search is case-insensitive, so "deploy" finds a step named "Deploy". It returns the
        /// first match, or null when no step has that name.
        /// </summary>
        public DeploymentStepResource FindStep(string name)
        {
            return Steps.FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// When the name matches an existing step, that step keeps its position and its Name is
        /// overwritten with the caller's casing. For example, calling with "deploy" renames
        /// "Deploy" to "deploy". When nothing matches, a new step is appended at the end.
        /// </summary>
        public DeploymentStepResource AddOrUpdateStep(string name)
        {
            var existingStep = FindStep(name);
            if (existingStep == null)
            {
                var step = new DeploymentStepResource { Name = name };
                Steps.Add(step);

                return step;
            }

            existingStep.Name = name;
            return existingStep;
        }

        /// <summary>
        /// When nothing matches, FindStep returns null, and with the List created by the
        /// constructor, removing null leaves the steps unchanged. The method returns this so calls
        /// can be chained.
        /// </summary>
        public IProcessResource RemoveStep(string name)
        {
            Steps.Remove(FindStep(name));
            return this;
        }

        /// <summary>
        /// Empties the step list in place and returns this for chaining.
        /// </summary>
        public IProcessResource ClearSteps()
        {
            Steps.Clear();
            return this;
        }
    }
}
