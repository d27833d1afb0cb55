/*
 * Declares the Azure PowerShell script action: its action type key, its handler
 * AzurePowerShellActionHandler, and its display name and description. The action is shown to
 * users, and OverrideMachineForChildActions is set to true.
 */
using Octopus.Core.Extensions;
using Octopus.Variables;
using Octopus.Variables.Special;
using System;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzurePowerShellActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.PowerShellActionTypeName;

        public override Type ActionHandlerType => typeof(AzurePowerShellActionHandler);

        public override bool OverrideMachineForChildActions => true;

        public override string Name => "Run an Azure PowerShell Script";

        public override string Description => "Runs PowerShell using an Azure subscription, with the Azure modules loaded.";

        public override bool IsUserFacing => true;
    }
}
