/*
 * Adds id-based reads on top of the query factory: single, many, required and required-many loads,
 * plus raw SQL queries. Implementers supply the members generic over TKey. The string-keyed
 * overloads are default interface methods that forward to those members with TKey fixed to string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage
{
    public interface IReadQueryExecutor : IQueryFactory
    {
        TDocument Load<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
        /// <summary>
        /// This compiles because a document implementing IId also satisfies IId&lt;string&gt;, so
        /// implementers never need to override these forwarders.
        /// </summary>
        TDocument Load<TDocument>(string id) where TDocument : class, IId => Load<TDocument, string>(id);
        Task<TDocument> LoadAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Task<TDocument> LoadAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IId => LoadAsync<TDocument, string>(id, cancellationToken);

        List<TDocument> LoadMany<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey>;
        List<TDocument> LoadMany<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey>;
        /// <summary>
        /// A call with no ids binds this params form with an empty array.
        /// </summary>
        List<TDocument> LoadMany<TDocument>(params string[] ids) where TDocument : class, IId => LoadMany<TDocument, string>(ids);
        List<TDocument> LoadMany<TDocument>(IEnumerable<string> ids) where TDocument : class, IId => LoadMany<TDocument, string>(ids);
        /// <summary>
        /// Only the IEnumerable form exists asynchronously, since a params array must be the last
        /// parameter and the CancellationToken takes that place.
        /// </summary>
        Task<List<TDocument>> LoadManyAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;

        TDocument LoadRequired<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
        TDocument LoadRequired<TDocument>(string id) where TDocument : class, IId => LoadRequired<TDocument, string>(id);
        Task<TDocument> LoadRequiredAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Task<TDocument> LoadRequiredAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IId => LoadRequiredAsync<TDocument, string>(id, cancellationToken);

        List<TDocument> LoadManyRequired<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey>;
        List<TDocument> LoadManyRequired<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey>;
        Task<List<TDocument>> LoadManyRequiredAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;

        /// <summary>
        /// FormattableString keeps the SQL format and its interpolated arguments apart, so an
        /// implementation can send the arguments as parameters rather than text.
        /// </summary>
        IQueryable<TDocument> QueryFromSql<TDocument>(FormattableString sql) where TDocument : class, ICanBePersisted;
    }
}
