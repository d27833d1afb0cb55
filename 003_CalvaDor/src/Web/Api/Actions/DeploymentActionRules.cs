/*
 * Treats a deployment action as skippable when its manual-step responsible-team property is
 * missing or holds an empty string.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Web.Api.Actions
{
    internal static class DeploymentActionRules
    {
        public static bool CanBeSkipped(DeploymentAction action)
        {
            return (!action.Properties.TryGetValue(SpecialVariables.Action.Manual.ResponsibleTeamIds, out PropertyValue actionValue)
                   || actionValue.Value == "");
        }
    }
}
