/*
 * Creates a Git document transaction for a document context and Git ref, asynchronously and with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Persistence.Git;

public interface IGitTransactionInitializer
{
    Task<IGitDocumentTransaction> CreateTransaction(GitDocumentContext context, GitRef gitRef, CancellationToken cancellationToken);
}
