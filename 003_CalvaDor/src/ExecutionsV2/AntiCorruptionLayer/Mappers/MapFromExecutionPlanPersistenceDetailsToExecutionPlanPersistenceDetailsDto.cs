/*
 * Builds the persistence details DTO for an execution plan. The log context and the deployment
 * state go through their own mappers, while the ids, the acquired package and Git resource ids and
 * the variable collection are passed through as they are.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionPlanPersistenceDetailsToExecutionPlanPersistenceDetailsDto
    {
        public static ExecutionPlanPersistenceDetailsDto Map(ExecutionPlanPersistenceDetails planPersistenceDetails)
        {
            // A null ExecutionPlanLogContext yields a null DTO rather than an exception, because
            // that mapper returns null for null input.
            var executionPlanLogContextDto = MapFromExecutionPlanLogContextToExecutionPlanLogContextDto.Map(planPersistenceDetails.ExecutionPlanLogContext);
            var deploymentState = MapFromExecutionsDeploymentStateToDeploymentStateDto.Map(planPersistenceDetails.DeploymentState);

            return new ExecutionPlanPersistenceDetailsDto(
                planPersistenceDetails.ExecutionId,
                planPersistenceDetails.ExecutionType,
                planPersistenceDetails.ProjectId,
                planPersistenceDetails.UniqueAcquiredPackageIds,
                planPersistenceDetails.UniqueAcquiredGitResourceIds,
                executionPlanLogContextDto,
                planPersistenceDetails.VariableCollection,
                deploymentState);
        }
    }
}
