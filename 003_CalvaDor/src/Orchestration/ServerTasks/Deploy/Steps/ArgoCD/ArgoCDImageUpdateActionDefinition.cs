/*
 * Registers the deprecated Argo CD image update action type and binds it to
 * ArgoCDImageUpdateActionHandler. It is not user facing and has no categories or keywords. It
 * overrides the machine for child actions and always excludes machines and roles, whatever step or
 * action it is given.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDImageUpdateActionDefinition : IDeploymentActionDefinition
{
    public string ActionType => ArgoCDActionNames.UpdateArgoCDAppImages;
    public Type ActionHandlerType => typeof(ArgoCDImageUpdateActionHandler);
    public bool OverrideMachineForChildActions => true;
    public string Name => "Update Argo CD App Images";
    public string Description => "This step is deprecated please use 'Update Argo CD Application Image Tags' instead";
    public string Keywords => string.Empty;
    public bool IsUserFacing => false;
    public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();
    /// <summary>
    /// Callers receive null here rather than an empty sequence.
    /// </summary>
    public IEnumerable<string> Features => null;
    public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
    {
        return MachineSelection.ExcludeMachinesAndRoles;
    }
}
