/*
 * Reports whether a step contains at least one action whose type is the process template action
 * type. A step with no actions gives false.
 */
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.DeploymentProcesses.MessageContracts;

public static class DeploymentStepResourceExtensionMethods
{
    public static bool IsProcessTemplateStep(this DeploymentStepResource step)
    {
        return step.Actions.Any(a => a.ActionType == SpecialVariables.Action.ProcessTemplate.ActionTypeName);
    }
}
