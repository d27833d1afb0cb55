/*
 * Declares the Azure Web App action, which deploys a package's contents to a web app: its action
 * type key, its handler AzureWebAppActionHandler, and its display text, shown to users.
 */
using Octopus.Variables;
using Octopus.Variables.Special;
using System;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureWebAppActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.WebAppActionTypeName;

        public override Type ActionHandlerType => typeof(AzureWebAppActionHandler);

        public override string Name => "Deploy an Azure Web App";

        public override string Description => "Deploy the contents of a package to an Azure Web App.";

        public override bool IsUserFacing => true;
    }
}
