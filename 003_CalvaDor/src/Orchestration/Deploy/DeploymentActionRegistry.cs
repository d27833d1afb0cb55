/*
 * Finds the single step definition that matches a planned action and falls back to an
 * obsolete-action definition when none matches; LINQ's SingleOrDefault throws if two or more
 * definitions match.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentActionRegistry : IDeploymentActionRegistry
    {
        public IEnumerable<IDeploymentActionDefinition> StepDefinitions { get; }

        public DeploymentActionRegistry(IEnumerable<IDeploymentActionDefinition> stepDefinitions)
        {
            StepDefinitions = stepDefinitions;
        }

        public IDeploymentActionDefinition GetDefinition(PlannedAction action)
        {
            return StepDefinitions.SingleOrDefault(s => s.IsDefinitionFor(action)) ?? new ObsoleteActionDefinition();
        }
    }
}
