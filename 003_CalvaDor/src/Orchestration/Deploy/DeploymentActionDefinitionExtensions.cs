/*
 * Decides whether a deployment action definition handles a planned action: the action types must
 * match ignoring case, and a definition with a server-side setting matches only actions whose
 * run-on-server flag equals that setting.
 */
using System;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public static class DeploymentActionDefinitionExtensions
    {
        public static bool IsDefinitionFor(this IDeploymentActionDefinition definition, PlannedAction action)
        {
            if (!action.ActionType.Equals(definition.ActionType, StringComparison.OrdinalIgnoreCase) ||
                (definition.IsServerSide.HasValue && definition.IsServerSide.Value != action.IsRunOnServer))
            {
                return false;
            }

            return true;
        }
    }
}
