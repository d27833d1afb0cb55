/*
 * Reads documents for an entity id at a Git ref, either asynchronously or synchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Git;

public interface IReadOnlyGitDocumentQuery<TDocument, TKey> where TDocument : class, IId<TKey>
{
    Task<IReadOnlyList<TDocument>> QueryAsync(TinyType<string> entityId, GitRef gitRef, CancellationToken cancellationToken);
    IReadOnlyList<TDocument> Query(TinyType<string> entityId, GitRef gitRef);
    /// <summary>
    /// Runs the same read as a user with all permissions rather than the current user.
    /// </summary>
    IReadOnlyList<TDocument> QueryAsUserWithAllPermissions(TinyType<string> entityId, GitRef gitRef);
}
