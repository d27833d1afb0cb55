/*
 * Closes the generic AbstractMasterKeyAction over SupportLinkPublishingSigningKey and its id type,
 * adding no behaviour; the transaction provider, raw event store and logger pass unchanged to the
 * base.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.SupportRequests;
using CalvaDor.MessageContracts.Features.SupportRequests;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class SupportLinkPublishingSigningKeyMasterKeyAction
    : AbstractMasterKeyAction<SupportLinkPublishingSigningKey, SupportLinkPublishingSigningKeyId>
{
    public SupportLinkPublishingSigningKeyMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore rawEventStore,
        ILogger logger)
        : base(transactionProvider, rawEventStore, logger)
    {
    }
}
