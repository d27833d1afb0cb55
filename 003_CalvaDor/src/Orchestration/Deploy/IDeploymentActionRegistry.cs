/*
 * Exposes the step definitions and finds the one matching a planned action.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IDeploymentActionRegistry
    {
        IEnumerable<IDeploymentActionDefinition> StepDefinitions { get; }
        IDeploymentActionDefinition GetDefinition(PlannedAction action);
    }
}
