using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    /// <summary>
    /// A store for large messages to be written to and read from.
    /// </summary>
    public interface IDataBusStore
    {
        /// <summary>
        /// Reads the data item with <param name="key" /> from the store.
        /// </summary>
        /// <param name="key">The data item key.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken" />.</param>
        /// <returns>A <see cref="Task{Stream}" />.</returns>
        /// <exception cref="FileNotFoundException">Throw if the file to read does not exist.</exception>
        Task<Stream> Read(string key, CancellationToken cancellationToken);

        /// <summary>
        /// Writes the data item with key <param name="key" /> to the store.
        /// </summary>
        /// <param name="key">The data item key.</param>
        /// <param name="encryptedStream"> An encrypted stream.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken" />.</param>
        /// <returns>A <see cref="Task" />.</returns>
        Task Write(string key, Stream encryptedStream, CancellationToken cancellationToken);

        /// <summary>
        /// Delete all the directories that are older than <paramref name="expirationInstant" />.
        /// </summary>
        /// <param name="expirationInstant">All directories with a timestamp older than this instant should get deleted.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken" />.</param>
        /// <returns>A <see cref="Task" />.</returns>
        Task DeleteDirectoriesOlderThan(Instant expirationInstant, CancellationToken cancellationToken);
    }
}
