/*
 * Returns every blob stored for one extension. It reads the blob documents in a read-committed
 * transaction and returns their Blob values as an array.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.BlobStorage;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BlobStorage;

namespace Octopus.Core.Features.BlobStorage
{
    public class GetAllBlobsRequestHandler : IHandleRequest<GetAllBlobsRequest, GetAllBlobsResponse>
    {
        private readonly IRawRelationalStore rawRelationalStore;

        public GetAllBlobsRequestHandler(IRawRelationalStore rawRelationalStore)
        {
            this.rawRelationalStore = rawRelationalStore;
        }

        public async Task<GetAllBlobsResponse> Handle(GetAllBlobsRequest request, CancellationToken cancellationToken)
        {
            // Nothing is written here, so the transaction is never committed; it is only disposed
            // when the method ends.
            using var transaction = await rawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, System.Data.IsolationLevel.ReadCommitted);
            var blobDocuments = await transaction
                .Query<BlobDocument>()
                .Where(b => b.ExtensionId == request.ExtensionId)
                .ToListAsync(cancellationToken);

            // An extension with no stored blobs yields an empty array, not an error.
            return new GetAllBlobsResponse(blobDocuments.Select(b => b.Blob.Value).ToArray());
        }
    }
}
