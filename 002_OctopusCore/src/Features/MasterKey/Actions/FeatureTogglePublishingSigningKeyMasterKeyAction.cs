/*
 * Closes the generic AbstractMasterKeyAction over FeatureTogglePublishingSigningKey and its id
 * type, adding no behaviour; the transaction provider, raw event store and logger pass unchanged
 * to the base.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Toggles;
using CalvaDor.MessageContracts.Features.Toggles;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class FeatureTogglePublishingSigningKeyMasterKeyAction
    : AbstractMasterKeyAction<FeatureTogglePublishingSigningKey, FeatureTogglePublishingSigningKeyId>
{
    public FeatureTogglePublishingSigningKeyMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore rawEventStore,
        ILogger logger)
        : base(transactionProvider, rawEventStore, logger)
    {
    }
}
