/*
 * Message contract with a single flag saying whether multi-tenancy is enabled.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class MultiTenancyStatusResource : Resource
    {
        public bool Enabled { get; set; }
    }
}
