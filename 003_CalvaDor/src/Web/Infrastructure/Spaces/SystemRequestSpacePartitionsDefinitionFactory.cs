/*
 * Definition factory for system-scoped requests; it always returns the system-only partitions
 * definition, whatever the request holds.
 */
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SystemRequestSpacePartitionsDefinitionFactory : ISpacePartitionsDefinitionFactory
    {
        public SpacePartitionsDefinition CreateDefinition()
        {
            return SpacePartitionsDefinition.SystemOnly();
        }
    }
}
