/*
 * Satisfies the IDocumentStore contract for documents keyed by TKey without storing or reading
 * anything: every member throws. Read, write, query and lookup members throw
 * NotSupportedException. Remove, both AllocateId overloads and all the scope and context members
 * throw NotImplementedException. The async members await an already completed task before
 * throwing, so their exception travels inside the returned task rather than escaping from the call
 * itself. Callers therefore find out only when they await or use a result, and no state is shared
 * between members.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Migrator.Cli;

/// <summary>
/// Documents must be reference types that expose an id of type TKey through IId, though no member
/// here reads that id.
/// </summary>
public class MigratorMockDocumentStore<TDocument, TKey> : IDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    /// <summary>
    /// Because the method is async, the NotSupportedException is placed in the returned Task, so a
    /// caller that starts Add without awaiting it sees no error.
    /// </summary>
    public async Task Add(TDocument document, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    /// <summary>
    /// The synchronous members throw at the call itself, unlike the async overloads, whose failure
    /// appears only on await.
    /// </summary>
    public TDocument Get(TKey id)
    {
        throw new NotSupportedException();
    }

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    public TDocument GetOrNull(TKey id)
    {
        throw new NotSupportedException();
    }

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
    {
        throw new NotSupportedException();
    }

    public async Task Update(TDocument document, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    /// <summary>
    /// The enforceVetoRules flag is never read, so Remove fails with NotImplementedException
    /// whether it is true or false.
    /// </summary>
    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
    {
        await Task.CompletedTask;
        throw new NotImplementedException();
    }

    /// <summary>
    /// The exception is carried in the returned ValueTask, whereas the parameterless overload below
    /// throws synchronously at the call.
    /// </summary>
    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotImplementedException();
    }

    public TKey AllocateId() => throw new NotImplementedException();

    public async Task<IReadOnlyList<TDocument>> AllAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    public IReadOnlyList<TDocument> All()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Query throws when called, so no IQueryable is ever produced for deferred execution to fail
    /// on later.
    /// </summary>
    public IQueryable<TDocument> Query() => throw new NotSupportedException();
    public IOctopusQueryExecutor GetQueryExecutor() => throw new NotSupportedException();
    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException();
    }

    /// <summary>
    /// Each scoping method from here on throws at call time, so a chain such as ForSpace(id).All()
    /// stops at its first link before the store member is reached. The explanation and predicate
    /// arguments are ignored.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicateExpression = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null) => throw new NotImplementedException();
    public IOctopusQueryContext GetQueryContext() => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> AsSystemRunner(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> AsUserWithAllPermissions(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ApplyChecksToResultsOnly(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ForSpaceContext(SpacePartitionsDefinition definition, string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ForSpace(SpaceId spaceId, string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ForSpace(Space space, string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ForSystemContext(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ForSpecificSpaceAndSystem(SpaceId spaceId, string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> ForAllSpacePartitions(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> IncludeSystemContext(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null) => throw new NotImplementedException();
    public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null) => throw new NotImplementedException();
    /// <summary>
    /// AsReadOnly throws too, so no read-only view of this store can be obtained.
    /// </summary>
    public IDocumentStore<TDocument, TKey> AsReadOnly() => throw new NotImplementedException();
}
