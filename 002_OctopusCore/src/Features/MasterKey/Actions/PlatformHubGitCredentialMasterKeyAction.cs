/*
 * Master key action for platform hub Git credentials, keyed by string ids. It adds no overrides,
 * so the base class supplies all of its behaviour.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class PlatformHubGitCredentialMasterKeyAction : AbstractMasterKeyAction<PlatformHubGitCredential, string>
{
    public PlatformHubGitCredentialMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(
        transactionProvider,
        eventStore,
        logger)
    {
    }
}
