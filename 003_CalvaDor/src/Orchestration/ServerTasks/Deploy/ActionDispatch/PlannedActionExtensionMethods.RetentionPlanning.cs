/*
 * Decides whether an action on a target needs retention policy planning. The step must deploy a
 * package or the target must be an offline drop, the endpoint must keep a deployment journal, and
 * the raw-script flag must be off, with an unset flag counting as off.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

public static partial class PlannedActionExtensionMethods
{
    public static bool RequiresRetentionPolicyPlanning(this PlannedAction plannedAction,
        ExecutionsDeploymentTarget deploymentTarget, IActionAndTargetScopedVariables variablesSnapshot)
    {
        return (plannedAction.IsPackageStep || deploymentTarget.Endpoint.DeploymentTargetType == OfflineDropEndpoint.OfflineDropDeploymentTargetType)
            && deploymentTarget.Endpoint.HasDeploymentJournal
            && variablesSnapshot.GetFlag(SpecialVariables.UseRawScript, false) == false;
    }
}
