/*
 * Runs the base pass unchanged over SpaceAccount rows with string ids: every account is handled,
 * its aggregates are marked modified and saved, and a reset also records an event.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Events;
using CalvaDor.Extensibility.MasterKey;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class AccountMasterKeyAction : AbstractMasterKeyAction<SpaceAccount, string>
{
    public AccountMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
    }
}
