/*
 * Builds a new ServiceBasedInterruptionCreationExecution on each Create call. Each one gets a
 * fresh random Guid plus the unit-of-work executor, id allocator and task log factory held since
 * construction.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class NonResilientCreateInterruptionExecutionFactory : IInterruptionCreationExecutionFactory
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    private readonly IIdAllocator idAllocator;
    private readonly ITaskLogFactory taskLogFactory;

    public NonResilientCreateInterruptionExecutionFactory(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IIdAllocator idAllocator,
        ITaskLogFactory taskLogFactory)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.idAllocator = idAllocator;
        this.taskLogFactory = taskLogFactory;
    }

    /// <summary>
    /// Nothing is cached, so two calls give two separate executions with different Guids that share
    /// the same injected services.
    /// </summary>
    public BaseInterruptionCreationExecution Create()
        => new ServiceBasedInterruptionCreationExecution(
            Guid.NewGuid(),
            unitOfWorkExecutor,
            idAllocator,
            taskLogFactory);
}
