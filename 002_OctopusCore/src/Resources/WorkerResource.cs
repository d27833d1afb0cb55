using CalvaDor.MessageContracts;
using Octopus.Data.Model;
using Octopus.Data.Resources.Attributes;
using Octopus.Data.Resources.Validation;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// Worker that belongs to pools by id and to one space.
    /// </summary>
    public class WorkerResource : MachineResource, IHaveSpaceResource
    {
        public WorkerResource ()
        {
            // Starts empty, never null, so ids can be added at once.
            WorkerPoolIds = new ReferenceCollection();
        }

        [Writeable]
        public ReferenceCollection WorkerPoolIds { get; set; }

        public string SpaceId { get; set; }
    }
}
