/*
 * Master key action for GitHub App tokens, keyed by GitHubAppTokenId. The primary-constructor
 * class only passes its dependencies to AbstractMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitHub;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class GitHubAppTokenMasterKeyAction(
    IMasterKeyTransactionProvider transactionProvider,
    IRawEventStore rawEventStore,
    ILogger logger)
    : AbstractMasterKeyAction<GitHubAppToken, GitHubAppTokenId>(transactionProvider, rawEventStore, logger);
