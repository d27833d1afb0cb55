/*
 * Declares the Azure resource group action, which deploys a JSON template: its action type key,
 * its handler AzureResourceGroupActionHandler, and its display name and description, shown to
 * users.
 */
using Octopus.Variables;
using Octopus.Variables.Special;
using System;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureResourceGroupActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.ResourceGroupActionTypeName;

        public override Type ActionHandlerType => typeof(AzureResourceGroupActionHandler);

        public override string Name => "Deploy an Azure Resource Group";

        public override string Description => "Deploy an Azure Resource Group using a JSON template.";

        public override bool IsUserFacing => true;
    }
}
