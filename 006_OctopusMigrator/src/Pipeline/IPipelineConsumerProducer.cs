using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Migrator.Pipeline
{
    /// <summary>
    /// A pipeline component that reads from one pipeline buffer and writes to a second pipeline buffer.
    /// </summary>
    /// <typeparam name="T">The input pipeline buffer type.</typeparam>
    /// <typeparam name="U">The output pipeline buffer type.</typeparam>
    public interface IPipelineConsumerProducer<T, U>
    {
        /// <summary>
        /// Starts the pipeline component.
        /// </summary>
        /// <param name="taskFactory">The task factory.</param>
        /// <param name="inputbuffer">The input <see cref="BlockingCollection{T}"/>.</param>
        /// <param name="outputbuffer">The output <see cref="BlockingCollection{U}"/>.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task.</returns>
        Task Start(TaskFactory taskFactory, BlockingCollection<T> inputbuffer, BlockingCollection<U> outputbuffer, CancellationToken cancellationToken);
    }
}
