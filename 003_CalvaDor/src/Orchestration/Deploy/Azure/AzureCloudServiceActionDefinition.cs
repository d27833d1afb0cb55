/*
 * Defines the user-facing Azure Cloud Service action and binds its type to
 * AzureCloudServiceActionHandler. Machine selection and server-side placement are inherited from
 * AzureActionDefinitionBase.
 */
using System;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureCloudServiceActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.CloudServiceActionTypeName;

        public override Type ActionHandlerType => typeof(AzureCloudServiceActionHandler);

        public override string Name => "Deploy an Azure Cloud Service";
        public override string Description => "Deploy the contents of a package to an Azure Cloud Service.";
        public override bool IsUserFacing => true;
    }
}
