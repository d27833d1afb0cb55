/*
 * Declares the user-facing "Deploy an Azure Web App" action type with its name and description,
 * using StepOnlyRunsOnNewPipeline as its handler type.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public class AzureWebAppActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.WebAppActionTypeName;
        public override Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);
        public override string Name => "Deploy an Azure Web App";
        public override string Description => "Deploy the contents of a package to an Azure Web App.";
        public override bool IsUserFacing => true;
    }
}
