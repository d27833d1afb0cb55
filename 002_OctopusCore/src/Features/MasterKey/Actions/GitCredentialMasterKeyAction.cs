/*
 * Master key action for space-level Git credentials, keyed by string ids. It adds no overrides, so
 * all of its behaviour comes from AbstractMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitCredentials.Spaces;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class GitCredentialMasterKeyAction : AbstractMasterKeyAction<SpaceGitCredential, string>
{
    public GitCredentialMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }
}
