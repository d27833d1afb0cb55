/*
 * Registers the Azure PowerShell script step as a user-facing action definition. It is keyed by
 * the Azure PowerShell action type name, names StepOnlyRunsOnNewPipeline as its handler type, and
 * sets OverrideMachineForChildActions to true for child actions.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public class AzurePowerShellActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.PowerShellActionTypeName;
        public override Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);
        public override bool OverrideMachineForChildActions => true;
        public override string Name => "Run an Azure PowerShell Script";
        public override string Description => "Runs PowerShell using an Azure subscription, with the Azure modules loaded.";
        public override bool IsUserFacing => true;
    }
}
