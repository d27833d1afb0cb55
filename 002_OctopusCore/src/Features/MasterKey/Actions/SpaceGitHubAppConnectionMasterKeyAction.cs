/*
 * Passes SpaceGitHubAppConnection records, keyed by GitHubAppConnectionId, to
 * AbstractMasterKeyAction. It overrides nothing, so the base class handles selection and
 * processing.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Features.GitHub.MessageContracts;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class SpaceGitHubAppConnectionMasterKeyAction : AbstractMasterKeyAction<SpaceGitHubAppConnection, GitHubAppConnectionId>
{
    public SpaceGitHubAppConnectionMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }
}
