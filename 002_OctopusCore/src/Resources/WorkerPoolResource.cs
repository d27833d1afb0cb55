using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// Pool record; only Name and Description carry [Trim], so flag and sort order pass through as
    /// given.
    /// </summary>
    public class WorkerPoolResource : Resource, INamedResource, IHaveSpaceResource
    {
        [Writeable] [Trim] public string Name { get; set; }
        [Writeable] [Trim] public string Description { get; set; }
        [Writeable] public bool IsDefault { get; set; }
        [Writeable] public int SortOrder { get; set; }
        public SpaceId SpaceId { get; set; }
        public string Slug { get; set; }
        /// <summary>
        /// Names the subclass, static or dynamic, that the JSON converter reads the pool as.
        /// </summary>
        public WorkerPoolType WorkerPoolType { get; set; }

        public WorkerPoolResource()
        {
        }
    }
}
