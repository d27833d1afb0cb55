/*
 * Defines the writable document store: add, update, remove and id allocation, layered over the
 * read-only store contract. The modifier methods are redeclared with new so that they return
 * IDocumentStore and a modified store stays writable. For WithQueryContext, WithoutScoping and
 * WithFullTableCache, default explicit bodies route the read-only versions to these writable ones.
 * Callers holding only the read-only interface therefore still reach the writable implementation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public interface IDocumentStore<TDocument, TKey> : IReadOnlyDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    Task Add(TDocument document, CancellationToken cancellationToken);
    Task Update(TDocument document, CancellationToken cancellationToken);
    /// <summary>
    /// enforceVetoRules defaults to true, so callers must pass false explicitly to remove a
    /// document without veto checks.
    /// </summary>
    Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true);

    ValueTask<TKey> AllocateId(CancellationToken cancellationToken);

    // NOTE: DONT USE THIS METHOD, WE ARE TRYING TO END UP WITH A UNIFORM DATABASE ACCESS LAYER
    IOctopusQueryExecutor GetQueryExecutor();

    Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken);

    new IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext queryContext, string explanation = null);

    new IDocumentStore<TDocument, TKey> WithoutScoping(string explanation = null);

    new IDocumentStore<TDocument, TKey> WithoutAuditing(string explanation = null);

    new IDocumentStore<TDocument, TKey> WithFullTableCache(string explanation = null, Func<TDocument, bool> predicate = null);

    new IDocumentStore<TDocument, TKey> AsReadOnly();

    /// <summary>
    /// The result of the writable overload is returned as the read-only type. Implementers only
    /// need to provide the writable version.
    /// </summary>
    IReadOnlyDocumentStore<TDocument, TKey> IReadOnlyDocumentStore<TDocument, TKey>.WithQueryContext(IOctopusQueryContext queryContext, string explanation)
    {
        return WithQueryContext(queryContext, explanation);
    }

    IReadOnlyDocumentStore<TDocument, TKey> IReadOnlyDocumentStore<TDocument, TKey>.WithoutScoping(string explanation)
    {
        return WithoutScoping(explanation);
    }

    IReadOnlyDocumentStore<TDocument, TKey> IReadOnlyDocumentStore<TDocument, TKey>.WithFullTableCache(string explanation, Func<TDocument, bool> predicate)
    {
        return WithFullTableCache(explanation, predicate);
    }
}
