/*
 * Fetches a document's stored state before pending changes, so restrictions can compare against
 * it.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence.Git;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions;

public class UnmodifiedDataProvider<TModel, TKey> where TModel : class, IId<TKey>
{
    /// <summary>
    /// Lazy means the Git transaction factory is resolved only when a Git-backed id is seen.
    /// </summary>
    readonly Lazy<IGitTransactionFactory> gitTransactionFactory;

    public UnmodifiedDataProvider(Lazy<IGitTransactionFactory> gitTransactionFactory)
    {
        this.gitTransactionFactory = gitTransactionFactory;
    }

    public TModel GetUnmodifiedDataFor(TModel model, IOctopusQueryExecutor queryExecutor)
    {
        if (model.Id is IGitId gitId)
        {
            // Reads from a Git transaction at the id's path and ref, blocking on the async call; a
            // missing document yields a new empty TModel.
            return gitTransactionFactory.Value.BeginOrAdoptExisting(gitId.ToPathWithGitRef()).GetDocumentOrNull<TModel, TKey>(model.Id, CancellationToken.None).AsSync() ?? Activator.CreateInstance<TModel>();
        }

        // Otherwise the executor's unmodified original is used, with a required load as system
        // runner as the fallback.
        return queryExecutor.GetUnmodifiedOriginalDocument<TModel, TKey>(model) ?? queryExecutor.AsSystemRunner().LoadRequired<TModel, TKey>(model.Id);
    }
}
