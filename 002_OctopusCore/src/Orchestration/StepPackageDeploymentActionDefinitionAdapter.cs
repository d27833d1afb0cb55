/*
 * Exposes a versioned step-package action handler as an IDeploymentActionDefinition. Most
 * properties forward directly to the handler, while the handler type and keywords are fixed
 * values.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Orchestration
{
    /// <summary>
    /// This empty marker type is used only as the ActionHandlerType that the adapter reports.
    /// </summary>
    public class StepOnlyRunsOnNewPipeline { }
    
    public class StepPackageDeploymentActionDefinitionAdapter : IDeploymentActionDefinition
    {
        readonly IVersionedActionHandler handler;

        public StepPackageDeploymentActionDefinitionAdapter(IVersionedActionHandler handler)
        {
            this.handler = handler;
        }
        public string ActionType =>handler.Id;

        public string Version => handler.Version;
        /// <summary>
        /// Every adapted handler reports the same marker type rather than a handler class of its
        /// own, so code that checks ActionHandlerType cannot tell step packages apart by it.
        /// </summary>
        public Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);
        public bool OverrideMachineForChildActions => handler.WhenInAChildStepRunInTheContextOfTheTargetMachine;
        public string Name => handler.Name;
        public string Description => handler.Description;
        public string Keywords => null;
        public bool IsUserFacing => handler.ShowInStepTemplatePickerUI;
        public ActionHandlerCategory[] Categories => handler.Categories;
        public IEnumerable<string> Features => handler.Features;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // A step with target roles selects all machines in those roles, and a step without
            // target roles selects no machines; the action argument is not consulted.
            return step.HasTargetRoles ? MachineSelection.AllInTargetRoles : MachineSelection.None;
        }
    }
}
