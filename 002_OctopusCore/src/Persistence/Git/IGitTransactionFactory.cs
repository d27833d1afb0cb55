/*
 * Begins a Git document transaction for a path and ref, or adopts an existing one. It also lists
 * all active transactions by path.
 */
using System.Collections.Generic;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Git;

namespace Octopus.Core.Persistence.Git;

public interface IGitTransactionFactory
{
    Dictionary<IPathWithGitRef, IGitDocumentTransaction> AllActiveTransactions();
    IGitDocumentTransaction BeginOrAdoptExisting(IPathWithGitRef pathWithGitRef);
}
