/*
 * Deletes one stored blob, found by extension id and blob id, inside a read-committed transaction.
 * It throws EntityNotFoundException, naming the blob id, when no such blob exists.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.BlobStorage;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BlobStorage;
using Serilog;

namespace Octopus.Core.Features.BlobStorage
{
    public class DeleteBlobCommandHandler : IHandleCommand<DeleteBlobCommand, DeleteBlobResponse>
    {
        private readonly IRawRelationalStore rawRelationalStore;
        private readonly ILogger logger;

        public DeleteBlobCommandHandler(IRawRelationalStore rawRelationalStore, ILogger logger)
        {
            this.rawRelationalStore = rawRelationalStore;
            this.logger = logger;
        }

        public async Task<DeleteBlobResponse> Handle(DeleteBlobCommand command, CancellationToken cancellationToken)
        {
            // The transaction is named after the handler type and disposed when the method ends.
            // If an exception is thrown before CommitAsync, the delete is not committed.
            using var transaction = await rawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, IsolationLevel.ReadCommitted);
            // The extension id and the blob id must both match, so the same blob id stored under
            // another extension is left untouched.
            var blobDocument = await transaction.Query<BlobDocument>()
                .Where(b => b.ExtensionId == command.ExtensionId && b.BlobId == command.BlobId)
                .FirstOrDefaultAsync(cancellationToken);

            if (blobDocument == null)
                throw new EntityNotFoundException($"Blob with ID '" + command.BlobId + "' was not found.");

            // The removal is persisted by the CommitAsync that follows.
            transaction.Delete(blobDocument);
            await transaction.CommitAsync(cancellationToken);

            return new DeleteBlobResponse();
        }
    }
}
