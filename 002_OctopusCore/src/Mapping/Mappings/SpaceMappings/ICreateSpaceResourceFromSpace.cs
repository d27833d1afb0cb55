/*
 * Declares an asynchronous mapper from Space models to SpaceResource, one at a time or as a batch.
 * The batch form takes a read-only collection and returns an array.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Mapping.Mappings.SpaceMappings
{
    public interface ICreateSpaceResourceFromSpace
    {
        Task<SpaceResource> Create(Space space, CancellationToken cancellationToken);
        Task<SpaceResource[]> CreateMany(IReadOnlyCollection<Space> spaces, CancellationToken cancellationToken);
    }
}
