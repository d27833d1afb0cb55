/*
 * Closes AbstractMasterKeyAction over GitHubAppConnection and GitHubAppConnectionId without adding
 * members; the transaction provider, event store and logger go unchanged to the base.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class GitHubAppConnectionMasterKeyAction : AbstractMasterKeyAction<GitHubAppConnection, GitHubAppConnectionId>
{
    public GitHubAppConnectionMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
    }
}
