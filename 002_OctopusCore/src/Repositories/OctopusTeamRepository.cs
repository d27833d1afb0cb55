/*
 * Fetches team read models for a set of team ids inside a unit of work. The unit of work supplies
 * a read-only team document store and passes the cancellation token through to the query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Repositories
{
    public class OctopusTeamRepository : IOctopusTeamRepository
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public OctopusTeamRepository(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<List<TeamReadModel>> GetByIds(ReferenceCollection<TeamId> teamIds, CancellationToken cancellationToken)
        {
            return
                await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<TeamReadModel, string>, List<TeamReadModel>>(async (teamDocumentStore, ct) =>
                {
                    // The typed ids are unwrapped to their string values so they can be compared
                    // with the stored string Id. Ids with no stored team are missing from the
                    // returned list.
                    var ids = teamIds.Select(x => x.Value);
                    return await teamDocumentStore.Query().Where(t => ids.Contains(t.Id)).ToListAsync(ct);
                }, cancellationToken);
        }
    }
}
