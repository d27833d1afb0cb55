/*
 * Passes RegisteredSigningKey records, keyed by RegisteredSigningKeyId, to
 * AbstractMasterKeyAction. It overrides nothing, so the base class decides selection and
 * processing.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class RegisteredSigningKeyMasterKeyAction : AbstractMasterKeyAction<RegisteredSigningKey, RegisteredSigningKeyId>
{
    public RegisteredSigningKeyMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore rawEventStore, ILogger logger) : base(transactionProvider, rawEventStore, logger)
    {
    }
}
