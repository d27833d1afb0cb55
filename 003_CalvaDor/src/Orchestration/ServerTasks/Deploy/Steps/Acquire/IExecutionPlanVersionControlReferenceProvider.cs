/*
 * Returns a SnapshotGitReference asynchronously; only a cancellation token is taken, so the
 * implementer holds any plan context.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;


namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IExecutionPlanVersionControlReferenceProvider
    {
        Task<SnapshotGitReference> GetVersionControlReference(CancellationToken cancellationToken);
    }
}
