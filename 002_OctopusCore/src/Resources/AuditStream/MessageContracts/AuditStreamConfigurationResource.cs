/*
 * Message contract that pairs one audit-stream provider's settings, held behind the interface,
 * with an active flag and an optional description.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.AuditStream.MessageContracts
{
    [MessageContract]
    public class AuditStreamConfigurationResource : Resource
    {
        public IAuditStreamConfigurationResource StreamConfigurationResource { get; set; } = null!;

        public bool Active { get; set; }

        public string? Description { get; set; }
    }
}
