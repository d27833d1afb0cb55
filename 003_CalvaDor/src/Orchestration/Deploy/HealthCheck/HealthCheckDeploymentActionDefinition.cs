/*
 * Describes the health check step type to the deployment engine: its action type name, display
 * name and description, and HealthCheckActionHandler as the handler that runs it.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.Deploy.HealthCheck;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.HealthCheck
{
    public class HealthCheckDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.HealthCheck.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // Every step and action gets Reject; the handler chooses its own targets when it runs.
            return MachineSelection.Reject;
        }

        public Type ActionHandlerType => typeof (HealthCheckActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Health check";
        public string Description => "Perform a health check and take action based on the result.";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
