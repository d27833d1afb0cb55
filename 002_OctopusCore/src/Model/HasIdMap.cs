/*
 * Nevermore projection map for HasId that reads just the Id column from query rows.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model
{
    public class HasIdMap : DocumentMap<HasId>
    {
        public HasIdMap()
        {
            IsProjection = true;
            Column(hasId => hasId.Id);
        }
    }
}
