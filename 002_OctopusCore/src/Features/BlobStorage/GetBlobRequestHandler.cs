/*
 * Fetches one blob by extension id and blob id in a read-committed transaction and returns its
 * value. When no document matches, it throws EntityNotFoundException.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.BlobStorage;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BlobStorage;

namespace Octopus.Core.Features.BlobStorage
{
    public class GetBlobRequestHandler : IHandleRequest<GetBlobRequest, GetBlobResponse>
    {
        private readonly IRawRelationalStore rawRelationalStore;

        public GetBlobRequestHandler(IRawRelationalStore rawRelationalStore)
        {
            this.rawRelationalStore = rawRelationalStore;
        }

        public async Task<GetBlobResponse> Handle(GetBlobRequest request, CancellationToken cancellationToken)
        {
            using var transaction = await rawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, System.Data.IsolationLevel.ReadCommitted);
            // Both ids must match, so a blob id stored only under a different extension is not
            // found.
            var blobDocument = await transaction
                .Query<BlobDocument>()
                .Where(blob => blob.ExtensionId == request.ExtensionId && blob.BlobId == request.BlobId)
                .FirstOrDefaultAsync(cancellationToken);

            // A missing blob is reported by throwing, not by returning an empty response.
            if (blobDocument == null)
                throw new EntityNotFoundException();

            return new GetBlobResponse(blobDocument.Blob.Value);
        }
    }
}
