/*
 * Converts a start-execution step DTO into the domain ExecutionStep, copying the step's scalar
 * fields and converting each of its action DTOs through the action mapper.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionStepDtoToExecutionStep
    {
        public static ExecutionStep Map(
            ExecutionStepDto executionStepArguments)
        {
            // Arguments are positional, so their order must match ExecutionStep's constructor;
            // actions are converted in their original order into a new list, an empty Actions
            // gives an empty list, and a null Actions would make Select throw.
            return new ExecutionStep(
                executionStepArguments.Id,
                executionStepArguments.Name,
                executionStepArguments.StepNumber,
                executionStepArguments.StepOrder,
                executionStepArguments.IsPreAcquisition,
                executionStepArguments.PackageRequirement,
                executionStepArguments.StartTrigger,
                executionStepArguments.Condition,
                executionStepArguments.Properties,
                executionStepArguments.Actions.Select(MapFromExecutionActionDtoToExecutionAction.Map).ToList(),
                executionStepArguments.Slug
            );
        }
    }
}
