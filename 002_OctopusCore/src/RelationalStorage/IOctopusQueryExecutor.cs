/*
 * Extends the write executor with the query context it runs under and with ways to get an executor
 * for another context or without scoping. It also gives per-document access checkers and allocates
 * ids in both synchronous and asynchronous forms.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using Octopus.Data.Storage;

namespace Octopus.Core.RelationalStorage
{
    public interface IOctopusQueryExecutor: IWriteQueryExecutor
    {
        IOctopusQueryContext QueryContext { get; }
        
        IOctopusQueryExecutor WithQueryContext(IOctopusQueryContext queryContext);

        /// <summary>
        /// The explanation for dropping scoping is optional and may be null.
        /// </summary>
        IOctopusQueryExecutor WithoutScoping(string? explanation = null);

        IAccessChecker<TDocument> GetAccessChecker<TDocument>() where TDocument : class;

        TKey AllocateId<TDocument, TKey>() where TDocument : class, IId<TKey>;
        
        ValueTask<TKey> AllocateIdAsync<TDocument, TKey>(CancellationToken cancellationToken) 
            where TDocument : class, IId<TKey>;
    }
}
