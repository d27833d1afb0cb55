/*
 * Decides whether an action's whole step runs only on a worker rather than on deployment targets.
 * It checks the action's handler, its target-role variable, its worker pool and, for script
 * actions, the run-on-server flag.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Core.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class DeploymentActionExtensions
    {
        public static bool WillWholeStepOnlyRunOnAWorker(this DeploymentAction action, IImmutableVariableDictionary actionVariables, IActionHandlerRegistry deploymentActionRegistry)
        {
            var handler = deploymentActionRegistry.GetHandler(action.ActionType, action.StepPackageVersion);
            // Any one condition is enough. An action type with no registered handler counts as
            // able to run on a target.
            return !(handler?.CanRunOnDeploymentTarget ?? true) ||
                   !actionVariables.GetStrings(Octopus.Variables.Special.SpecialVariables.Action.TargetRoles).Any() ||
                   action.HasWorkerPoolSet ||
                   (action.IsScriptAction() && actionVariables.GetFlag(Octopus.Variables.Special.SpecialVariables.Action.RunOnServer));
        }
    }
}
