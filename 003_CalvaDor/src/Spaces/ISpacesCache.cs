/*
 * Exposes cached spaces: all of them, a default one, and a lookup by id that returns a Maybe
 * rather than a bare Space.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Spaces;
using Octopus.CoreUtilities;

namespace CalvaDor.Spaces
{
    public interface ISpacesCache
    {
        IEnumerable<Space> AllSpaces { get; }
        Space DefaultSpaces { get; }

        Maybe<Space> GetSpace(string spaceId);
    }
}
