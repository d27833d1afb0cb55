using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Mediator.Blobs
{
    public interface IBlobRepository
    {
        /// <summary>
        /// Retrieves the stream.
        /// It's up to the client to either call Close or Dispose on the returned stream or
        /// ensure that any transactions are cleaned up and non-authoritative resources are released.
        /// </summary>
        Task<Stream> Get(BlobId id, CancellationToken cancellationToken);
        /// <summary>
        /// Returns a writable stream together with the id of the new blob. The caller must dispose
        /// the stream.
        /// </summary>
        Task<(Stream Stream, BlobId Id)> Create(CancellationToken cancellationToken);
        Task Delete(BlobId id, CancellationToken cancellationToken);
    }
}
