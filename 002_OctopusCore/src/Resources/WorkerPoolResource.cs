/*
 * A worker pool resource with a name, description, default flag, sort order and space. The first
 * four carry Writeable, and name and description also carry Trim.
 */
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public class WorkerPoolResource : Resource, INamedResource, IHaveSpaceResource
    {
        [Writeable] [Trim] public string Name { get; set; }
        [Writeable] [Trim] public string Description { get; set; }
        [Writeable] public bool IsDefault { get; set; }
        [Writeable] public int SortOrder { get; set; }
        public SpaceId SpaceId { get; set; }

        public WorkerPoolResource()
        {
        }
    }
}
