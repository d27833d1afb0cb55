/*
 * Declares one asynchronous call that derives a MachineSelection from a planned step, taking an
 * IExecutionCancellation rather than a CancellationToken.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public interface IMachineSelectionResolver
{
    Task<MachineSelection> ResolveMachineSelection(PlannedStep step, IExecutionCancellation executionCancellation);
}
