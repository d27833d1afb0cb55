/*
 * Message-contract resource for one archived event file: its name, optional created and modified
 * times, and its size in bytes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.EventRetention
{
    [MessageContract]
    public class ArchivedEventFileResource : Resource, INamedResource
    {
        public string Name { get; set; }
        public DateTimeOffset? ModifiedDate { get; set; }
        public DateTimeOffset? CreatedDate { get; set; }
        public double FileBytes { get; set; }
    }
}
