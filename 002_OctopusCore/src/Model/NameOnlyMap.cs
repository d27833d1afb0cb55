/*
 * Nevermore projection map for NameOnly that reads just the Name column from query rows.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model
{
    public class NameOnlyMap : DocumentMap<NameOnly>
    {
        public NameOnlyMap()
        {
            IsProjection = true;
            Column(x => x.Name);
        }
    }
}
