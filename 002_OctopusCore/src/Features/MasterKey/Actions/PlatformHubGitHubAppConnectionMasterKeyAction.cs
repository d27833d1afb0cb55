/*
 * Passes PlatformHubGitHubAppConnection records, keyed by GitHubAppConnectionId, to
 * AbstractMasterKeyAction. It overrides nothing, so all selection and processing comes from the
 * base class.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Features.GitHub.MessageContracts;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class PlatformHubGitHubAppConnectionMasterKeyAction : AbstractMasterKeyAction<PlatformHubGitHubAppConnection, GitHubAppConnectionId>
{
    public PlatformHubGitHubAppConnectionMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }
}
