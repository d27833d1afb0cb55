/*
 * Declares the user-facing step definition for running Service Fabric SDK PowerShell scripts,
 * keyed by the Service Fabric PowerShell action type name with StepOnlyRunsOnNewPipeline as its
 * handler type. Like the Azure PowerShell definition, it sets OverrideMachineForChildActions to
 * true for child actions.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public class AzureServiceFabricPowerShellActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.ServiceFabricPowerShellActionTypeName;
        public override Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);
        public override bool OverrideMachineForChildActions => true;
        public override string Name => "Run a Service Fabric SDK PowerShell Script";
        public override string Description => "Runs PowerShell using an Service Fabric cluster context (Azure or on-prem).";
        public override bool IsUserFacing => true;
    }
}
