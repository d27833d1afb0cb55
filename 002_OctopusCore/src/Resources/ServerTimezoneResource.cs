/*
 * Message contract naming a server time zone and whether it is the local one.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class ServerTimezoneResource : Resource, INamedResource
    {
        public string Name { get; set; }
        public bool IsLocal { get; set; }
    }
}
