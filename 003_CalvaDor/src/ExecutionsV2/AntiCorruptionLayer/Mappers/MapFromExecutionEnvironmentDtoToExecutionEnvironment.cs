/*
 * Copies an environment DTO's id, name, dynamic infrastructure flag and parent environment id into
 * a new ExecutionEnvironment without checks, so a missing parent id passes through unchanged.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionEnvironmentDtoToExecutionEnvironment
    {
        public static ExecutionEnvironment Map(ExecutionEnvironmentDto executionEnvironmentDto)
        {
            return new ExecutionEnvironment(
                executionEnvironmentDto.Id,
                executionEnvironmentDto.Name,
                executionEnvironmentDto.AllowDynamicInfrastructure,
                executionEnvironmentDto.ParentEnvironmentId);
        }
    }
}
