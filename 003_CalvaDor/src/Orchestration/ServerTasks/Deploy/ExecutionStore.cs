/*
 * Adapts a generic document store into an execution store: Load reads one document by key, and
 * Save hands it to the store's query executor.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ExecutionStore<TExecution, TKey>(IDocumentStore<TExecution, TKey> executionDocumentStore) : IExecutionStore<TExecution, TKey> 
    where TExecution : class, IExecution<TKey> 
    where TKey : class
{
    public async Task<TExecution> Load(TKey executionId, CancellationToken cancellationToken)
    {
        return await executionDocumentStore.GetAsync(executionId, cancellationToken);
    }

    /// <summary>
    /// Save only passes the execution to the query executor's Update. ExecutionPlanPersister calls
    /// SaveChangesAsync on the database context after calling it.
    /// </summary>
    public async Task Save(TExecution execution, CancellationToken cancellationToken)
    {
        var queryExecutor = await executionDocumentStore.GetQueryExecutorAsync(cancellationToken);
        queryExecutor.Update(execution);
    }
}
