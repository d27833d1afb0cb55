/*
 * Looks up spaces: all of them, the default space, or one space by id or by slug. Lookups by id or
 * slug may return null when nothing matches, while the default space lookup is not nullable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Spaces
{
    public interface ISpacesCache
    {
        Task<IReadOnlyList<Space>> AllSpaces(CancellationToken cancellationToken);
        Task<Space> DefaultSpace(CancellationToken cancellationToken);
        Task<Space?> GetSpace(SpaceId spaceId, CancellationToken cancellationToken);
        Task<Space?> GetSpace(SpaceSlug spaceSlug, CancellationToken cancellationToken);

        [Obsolete("The Spaces Cache is per-lifetime scope, and should be stable for the duration of that scope.")]
        void MarkAsStale();
    }
}
