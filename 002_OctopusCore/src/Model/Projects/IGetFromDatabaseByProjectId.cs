/*
 * Fetches a project's aggregates as a read-only list, with query options passed through; TKey
 * appears only in the constraint tying the aggregate to its id type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public interface IGetFromDatabaseByProjectId<TAggregate, in TKey> where TAggregate : IId<TKey>
    {
        Task<IReadOnlyList<TAggregate>> GetByProjectId(ProjectId projectId, IQueryOptions queryOptions, CancellationToken cancellationToken);
    }
}
