/*
 * Decides whether a step runs on all machines in its target roles. Inside a unit of work, each
 * action's registered definition reports its machine selection for the step. The result is
 * AllInTargetRoles if any action reports it and None otherwise, and the work honours the
 * execution's operation cancellation token.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class MachineSelectionResolver(IUnitOfWorkExecutor unitOfWorkExecutor) : IMachineSelectionResolver
{
    public async Task<MachineSelection> ResolveMachineSelection(PlannedStep step, IExecutionCancellation executionCancellation)
    {
        return
            await unitOfWorkExecutor.Execute(
                async (IDeploymentActionRegistry definitions, CancellationToken _) =>
                {
                    await Task.CompletedTask; //make the compiler happy
                    // Any stops at the first matching action; a step with no actions yields None.
                    return step.Actions.Any(b => 
                        MachineSelection.AllInTargetRoles == definitions.GetDefinition(b).GetMachineSelection(step, b))
                            ? MachineSelection.AllInTargetRoles
                            : MachineSelection.None;
                },
                executionCancellation.OperationCancellationToken,
                "ResolveMachineSelection");
    }
}
