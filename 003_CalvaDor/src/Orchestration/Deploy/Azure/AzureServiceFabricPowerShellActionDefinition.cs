/*
 * Declares the Service Fabric SDK PowerShell action: its action type key, its handler
 * AzureServiceFabricPowerShellActionHandler, and its display text. It is shown to users, and
 * OverrideMachineForChildActions is set to true.
 */
using Octopus.Variables;
using Octopus.Variables.Special;
using System;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureServiceFabricPowerShellActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.ServiceFabricPowerShellActionTypeName;

        public override Type ActionHandlerType => typeof(AzureServiceFabricPowerShellActionHandler);

        public override bool OverrideMachineForChildActions => true;

        public override string Name => "Run a Service Fabric SDK PowerShell Script";

        public override string Description => "Runs PowerShell using a Service Fabric cluster context.";

        public override bool IsUserFacing => true;
    }
}
