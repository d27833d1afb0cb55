/*
 * Decides whether a planned action runs on a worker, and returns that decision paired with any
 * error raised while evaluating the action's variables. An action counts as a script action when
 * its script body variable is non-blank or when its action type is a script type. A recursive
 * variable definition or a bad regular expression yields false plus the caught exception, and any
 * other exception propagates to the caller.
 */
using System;
using System.Text.RegularExpressions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Projects;
using PlannedAction = Octopus.Core.ExecutionsV2.Planning.PlannedAction;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache.Templates;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public static partial class PlannedActionExtensionMethods
    {
        public static (bool willExecuteOnAWorker, Exception? errorCausingFallbackToWorkerIfWeCantEvaluateTheVariable) WillExecuteOnAWorker(
            this PlannedAction plannedAction,
            IActionHandler actionHandler,
            ExecutionsDeploymentTarget? deploymentTarget,
            IImmutableVariableDictionary actionVariables)
        {
            try
            {
                // The script body check comes first, so an action with an inline script body
                // counts as a script action whatever its action type.
                var isActionTypeAScriptActionType = !string.IsNullOrWhiteSpace(actionVariables.Get(SpecialVariables.Action.Script.ScriptBody)) || Core.Model.Projects.DeploymentActionExtensionMethods.IsActionTypeAScriptActionType(plannedAction.ActionType);
                // A non-null WorkerPoolId is passed as the flag saying a worker pool is set.
                var willExecuteOnAWorker = ExecutionLocationHelpers.WillExecuteOnAWorker(actionHandler, deploymentTarget, actionVariables, plannedAction.WorkerPoolId != null, isActionTypeAScriptActionType);
                return (willExecuteOnAWorker, null);
            }
            catch (RecursiveDefinitionException recursiveException)
            {
                // Evaluation failed, so the caller receives false together with the exception to
                // report.
                return (false, recursiveException);
            }
            catch (RegexParseException rpe)
            {
                return (false, rpe);
            }
        }
    }
}
