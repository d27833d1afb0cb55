/*
 * Declares the Service Fabric app action, which deploys a package's contents to a cluster: its
 * action type key, its handler AzureServiceFabricAppActionHandler, and its display text, shown to
 * users.
 */
using Octopus.Variables;
using Octopus.Variables.Special;
using System;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureServiceFabricAppActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.ServiceFabricAppActionTypeName;

        public override Type ActionHandlerType => typeof(AzureServiceFabricAppActionHandler);

        public override string Name => "Deploy a Service Fabric App";

        public override string Description => "Deploy the contents of a package to a Service Fabric cluster.";

        public override bool IsUserFacing => true;
    }
}
