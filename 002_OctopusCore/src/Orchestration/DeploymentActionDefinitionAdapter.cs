/*
 * Wraps an IActionHandler as an IDeploymentActionDefinition by resolving the handler once at
 * construction and copying its descriptive metadata into read-only properties. The constructor
 * does all the work inside a short-lived child lifetime scope, so the handler is not kept after
 * construction. GetMachineSelection picks machines from the planned step's target roles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Orchestration
{
    /// <summary>
    /// Adapter mapper object required until we remove the unused IDeploymentActionDefinition and update UI pickers etc
    /// </summary>
    public class DeploymentActionDefinitionAdapter<T> : IDeploymentActionDefinition where T : IActionHandler
    {
        public DeploymentActionDefinitionAdapter(ILifetimeScope lifetimeScope)
        {
            // The child scope holds the handler and unit of work only for this constructor and is
            // disposed when the block exits.
            using (var childScope = lifetimeScope.BeginLifetimeScope())
            {
                {
                    var handler = childScope.Resolve<T>();

                    var unitOfWork = childScope.Resolve<IUnitOfWork>();
                    // The unit of work is named and excluded from tracing, then abandoned below
                    // rather than committed, because it is only needed so the handler can be
                    // resolved.
                    unitOfWork.SetName("DeploymentActionDefinitionAdapter");
                    unitOfWork.DoNotTrace();

                    this.ActionType = handler.Id;
                    // Not taken from the handler: every adapted definition reports this same
                    // handler type, whatever T is.
                    ActionHandlerType = typeof(StepOnlyRunsOnNewPipeline);
                    Name = handler.Name;
                    Description = handler.Description;
                    Keywords = handler.Keywords;
                    IsUserFacing = handler.ShowInStepTemplatePickerUI;
                    Categories = handler.Categories;
                    Features = handler.Features;
                    OverrideMachineForChildActions = handler.WhenInAChildStepRunInTheContextOfTheTargetMachine;

                    // Abandon is asynchronous, so AsSync blocks the constructor until it finishes,
                    // before the scope is disposed.
                    unitOfWork.Abandon(CancellationToken.None).AsSync();
                }
            }
        }

        public string ActionType { get; }
        public Type ActionHandlerType { get; }
        public string Name { get; }
        public string Description { get; }
        public string Keywords { get; }
        public bool IsUserFacing { get; }
        public ActionHandlerCategory[] Categories { get; }
        public IEnumerable<string> Features { get; }
        public bool OverrideMachineForChildActions { get; }

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // Any step with target roles runs on all machines in those roles; any other step gets
            // no machine selection.
            if (step.HasTargetRoles)
                return MachineSelection.AllInTargetRoles;
            return MachineSelection.None;
        }
    }
}
