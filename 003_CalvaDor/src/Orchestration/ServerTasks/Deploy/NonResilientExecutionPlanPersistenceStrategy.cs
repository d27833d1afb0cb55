/*
 * Persists an execution plan inside a unit of work. It maps the executions-model deployment state
 * to the core model and hands it, with the persistence details, to an IExecutionPlanPersister. It
 * raises no events, so callers always get an empty sequence.
 */
using NServiceBus;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class NonResilientExecutionPlanPersistenceStrategy : IExecutionPlanPersistenceStrategy
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public NonResilientExecutionPlanPersistenceStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<IEnumerable<IEvent>> Persist(ExecutionPlanPersistenceDetails planPersistenceDetails, Server.ExecutionsV2.Model.Planning.DeploymentState deploymentState, IExecutionCancellation executionCancellation)
    {
        // The unit of work runs under the execution's operation cancellation token. The persister
        // is given the lambda's own token ct rather than that outer token, and the string labels
        // the operation for the executor.
        await unitOfWorkExecutor.Execute<IExecutionPlanPersister>(async (persister, ct) =>
            {

                // The mapping runs inside the unit of work, so it happens only when the executor
                // invokes the lambda.
                var deploymentStateInCore = MapFromExecutionsDeploymentStateToDeploymentState.Map(deploymentState);

                await persister.Persist(planPersistenceDetails.ExecutionId,
                    planPersistenceDetails.ExecutionType,
                    planPersistenceDetails.ProjectId,
                    deploymentStateInCore,
                    planPersistenceDetails.UniqueAcquiredPackageIds,
                    planPersistenceDetails.UniqueAcquiredGitResourceIds,
                    planPersistenceDetails.ExecutionPlanLogContext,
                    planPersistenceDetails.VariableCollection,
                    cancellationToken: ct);
            },
            executionCancellation.OperationCancellationToken,
            "NonResilientExecutionPlanPersistenceStrategy.Persist");
        // This is reached only after the awaited unit of work has finished.
        return Array.Empty<IEvent>();
    }
}
