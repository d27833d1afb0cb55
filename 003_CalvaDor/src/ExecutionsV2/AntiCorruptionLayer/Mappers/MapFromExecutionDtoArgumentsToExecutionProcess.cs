/*
 * Turns an ExecutionProcessDto into an ExecutionProcess by keeping its owner id and mapping each
 * step, in order, through MapFromExecutionStepDtoToExecutionStep.Map; Steps must be non-null.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionDtoArgumentsToExecutionProcess
    {
        public static ExecutionProcess Map(ExecutionProcessDto executionProcessArguments)
        {
            return new ExecutionProcess(
                executionProcessArguments.OwnerId,
                executionProcessArguments.Steps.Select(MapFromExecutionStepDtoToExecutionStep.Map).ToList());
        }
    }
}
