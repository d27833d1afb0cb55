/*
 * Singleton system partition: the private constructor leaves Instance, set once in the static
 * constructor, as the only instance, and Key holds its SpaceId.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    public class SystemPartition : ISystemSpacePartition
    {
        public static readonly SpaceId Key = "system".ToSpaceId();

        static SystemPartition()
        {
            Instance = new SystemPartition();
        }

        SystemPartition()
        {
        }

        public static SystemPartition Instance { get; }
    }
}
