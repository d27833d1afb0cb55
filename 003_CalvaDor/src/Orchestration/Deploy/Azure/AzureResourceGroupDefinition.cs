/*
 * Registers the Azure resource group action by tying its action type name to the handler class
 * that runs it, with all else inherited from the Azure base definition.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Validation;
using CalvaDor.Expressions;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Model.Editors;
using Octopus.Shared.Resources.Tools;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureResourceGroupDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.ResourceGroupActionTypeName;
        public override System.Type ActionHandlerType => typeof (AzureResourceGroupActionHandler);
    }
}
