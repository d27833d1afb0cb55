/*
 * Declares how a full-table cache gets its rows for one space. The caller passes a database
 * context and the list it already holds, and gets back an immutable list.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.RelationalStorage.Caching
{
    public interface IFetchDataForTheFullTableCache
    {
        Task<ImmutableList<TModel>> FetchData<TModel, TKey>(
            OctopusDbContext dbContext,
            SpaceId spaceId,
            ImmutableList<TModel> cachedData,
            CancellationToken cancellationToken)
            where TModel : class, ICanBeFullTableCached<TKey>;
    }
}
