/*
 * Keeps the superseded Azure step type resolvable. It is hidden from users, selects no machines,
 * and maps to DeprecatedActionHandler, so any deployment still holding this step fails when the
 * step runs.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Variables.Special;
namespace CalvaDor.Orchestration.Deploy.Deprecated
{
	[Obsolete("The AzureAction has been superceded.")]
	public class AzureActionDefinition : IDeploymentActionDefinition
	{
		public string ActionType => SpecialVariables.Action.Azure.ActionTypeNameForDeprecatedAzureStep;

		public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
		{
			return MachineSelection.None;
		}

		public Type ActionHandlerType => typeof(DeprecatedActionHandler);

		public bool OverrideMachineForChildActions => false;

		public string Name => "The AzureAction has been superceded.";

		public string Description => "The AzureAction has been superceded.";

		public bool IsUserFacing => false;

		public bool? IsServerSide => null;
	}
}
