/*
 * Message contract carrying progression data: a flat environment list, lifecycle and channel
 * environment lists keyed by string, and the releases with their progression.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class ProgressionResource : Resource
    {
        public Dictionary<string, IEnumerable<ReferenceDataItem>> LifecycleEnvironments { get; set; }
        public List<ReferenceDataItem> Environments { get; set; }
        public Dictionary<string, IEnumerable<ReferenceDataItem>> ChannelEnvironments { get; set; }
        public List<ReleaseProgressionResource> Releases { get; set; }
    }
}
