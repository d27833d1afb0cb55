/*
 * Removes a deleted space using the database context and task log that the caller passes in,
 * rather than ones it owns.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces;

public interface ICleanupDeletedSpace
{
    Task DeleteSpace(SpaceId spaceId, OctopusDbContext dbContext, ITaskLog taskLog, CancellationToken cancellationToken);
}
