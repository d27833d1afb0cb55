/*
 * Master key action for platform hub accounts, keyed by string ids. It adds no overrides and
 * relies on AbstractMasterKeyAction for all of its behaviour.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Events;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class PlatformHubAccountMasterKeyAction : AbstractMasterKeyAction<PlatformHubAccount, string>
{
    public PlatformHubAccountMasterKeyAction(
        IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger)
        : base(transactionProvider,
               eventStore,
               logger)
    {
    }
}
