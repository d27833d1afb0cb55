/*
 * Fetches team read models for a collection of team ids, asynchronously with cancellation, and
 * returns them as a list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Repositories
{
    public interface IOctopusTeamRepository
    {
        Task<List<TeamReadModel>> GetByIds(ReferenceCollection<TeamId> teamIds, CancellationToken cancellationToken);
    }
}
