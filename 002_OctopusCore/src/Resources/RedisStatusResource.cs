/*
 * Experimental message contract reporting three Redis flags: whether it is enabled, configured and
 * reachable.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources
{
    [MessageContract, Experimental]
    public class RedisStatusResource : Resource
    {
        public bool IsEnabled { get; set; }
        public bool IsConfigured { get; set; }
        public bool IsReachable { get; set; }
    }
}
