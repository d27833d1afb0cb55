using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Migrator.Pipeline
{
    /// <summary>
    /// A pipeline component that reads from a pipeline buffer.
    /// </summary>
    /// <typeparam name="T">The pipeline buffer type.</typeparam>
    public interface IPipelineConsumer<T> : IPipelineComponent
    {
        /// <summary>
        /// Starts the pipeline component.
        /// </summary>
        /// <param name="taskFactory">The task factory.</param>
        /// <param name="buffer">The <see cref="BlockingCollection{T}"/>.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task.</returns>
        Task Start(TaskFactory taskFactory, BlockingCollection<T> buffer, CancellationToken cancellationToken);
    }
}
