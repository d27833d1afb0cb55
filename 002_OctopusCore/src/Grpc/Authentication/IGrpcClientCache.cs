using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Grpc;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Grpc.Authentication
{
    /// <summary>
    /// Keeps clients in memory so that each lookup does not need a database query.
    /// </summary>
    public interface IGrpcClientCache
    {
        /// <summary>
        /// Tries to get a GrpcClient from cache. If not in cache, tries to add and then retrieve from db - if not found, returns null
        /// </summary>
        Task<GrpcClient?> TryGetGrpcClient(GrpcClientId clientId, CancellationToken cancellationToken);

        /// <summary>
        /// Removes the specified key from the cache
        /// </summary>
        void Remove(GrpcClientId clientId);
    }
}
