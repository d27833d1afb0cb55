/*
 * Loads and saves executions by key; the constraints require a class implementing IExecution<TKey>
 * and a reference-type key.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Model.Projects
{
    public interface IExecutionStore<TExecution, TKey>
        where TExecution : class, IExecution<TKey>
        where TKey : class
    {
        Task<TExecution> Load(TKey executionId, CancellationToken cancellationToken);
        Task Save(TExecution execution, CancellationToken cancellationToken);
    }
}
