/*
 * Creates or replaces a blob keyed by extension id and blob id. Within a read-committed
 * transaction it first looks for an existing document. If none exists, it allocates a new document
 * id and inserts a document. Otherwise it swaps in the new blob and updates the document, and in
 * both cases it then commits.
 */
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.BlobStorage;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BlobStorage;

namespace Octopus.Core.Features.BlobStorage
{
    public class PutBlobCommandHandler : IHandleCommand<PutBlobCommand, PutBlobResponse>
    {
        private readonly IRawRelationalStore rawRelationalStore;
        private readonly IIdAllocator idAllocator;

        public PutBlobCommandHandler(IRawRelationalStore rawRelationalStore, IIdAllocator idAllocator)
        {
            this.rawRelationalStore = rawRelationalStore;
            this.idAllocator = idAllocator;
        }

        public async Task<PutBlobResponse> Handle(PutBlobCommand command, CancellationToken cancellationToken)
        {
            using var transaction = await rawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, IsolationLevel.ReadCommitted);
            var blobDocument = await transaction.Query<BlobDocument>()
                .Where(b => b.ExtensionId == command.ExtensionId && b.BlobId == command.BlobId)
                .FirstOrDefaultAsync(cancellationToken);

            // Calling this twice with the same ids leaves a single document: the first call
            // inserts it and the second updates it.
            if (blobDocument == null)
            {
                // The document id comes from the id allocator and is separate from the caller's
                // blob id.
                var id = await idAllocator.AllocateIdAsync<BlobDocument, string>(cancellationToken);
                await transaction.InsertAsync(new BlobDocument(id, command.ExtensionId, command.BlobId, command.Blob), cancellationToken);
            }
            else
            {
                blobDocument.ChangeBlob(command.Blob);
                transaction.Update(blobDocument);
            }

            // Both branches reach this commit; without it, neither the insert nor the update is
            // persisted.
            await transaction.CommitAsync(cancellationToken);
            return new PutBlobResponse();
        }
    }
}
