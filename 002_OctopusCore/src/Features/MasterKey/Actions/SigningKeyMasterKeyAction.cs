/*
 * Passes SigningKey records, keyed by SigningKeyId, to AbstractMasterKeyAction. It overrides
 * nothing, so all behaviour comes from the base class.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Signing;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class SigningKeyMasterKeyAction : AbstractMasterKeyAction<SigningKey, SigningKeyId>
{
    public SigningKeyMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore rawEventStore, ILogger logger) : base(transactionProvider, rawEventStore, logger)
    {
    }
}
