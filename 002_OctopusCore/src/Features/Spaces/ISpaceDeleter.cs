/*
 * Deletes a space by id, with ForceDelete offered as a second path next to the ordinary Delete.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces;

public interface ISpaceDeleter
{
    Task Delete(SpaceId spaceId, CancellationToken cancellationToken);
    Task ForceDelete(SpaceId spaceId, CancellationToken cancellationToken);
}
