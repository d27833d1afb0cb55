/*
 * Declares the user-facing step definition for deploying an Azure Resource Manager template, keyed
 * by the resource group action type name with StepOnlyRunsOnNewPipeline as its handler type.
 * Unlike the PowerShell definitions, it does not override OverrideMachineForChildActions, so the
 * base class value applies.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public class AzureResourceGroupActionDefinition : AzureActionDefinitionBase
    {
        public override string ActionType => SpecialVariables.Action.Azure.ResourceGroupActionTypeName;
        public override Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);
        public override string Name => "Deploy an Azure Resource Manager template";
        public override string Description => "Deploy an Azure Resource Manager (ARM) template.";
        public override bool IsUserFacing => true;
    }
}
