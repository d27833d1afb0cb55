using Octopus.Core.Infrastructure.BlobStorage;
using Octopus.Core.Model.Events;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

/// <summary>
/// Special handling for <see cref="BlobDocument"/> because it picks a different ID (because the IdPrefix is set)
/// </summary>
public class BlobDocumentMasterKeyAction : AbstractMasterKeyAction<BlobDocument, string>
{
    public BlobDocumentMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
    }

    /// <summary>
    /// Documents without a blob carry nothing to re-encrypt and are skipped, so no save or audit
    /// event is produced for them.
    /// </summary>
    protected override bool ShouldHandle(BlobDocument blob)
    {
        return blob.Blob != null;
    }
}
