/*
 * Space-scoped, named proxy settings: host, port, proxy type and credentials, with the password
 * held as a sensitive value.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public class ProxyResource : Resource<string>, INamedResource, IHaveSpaceResource
    {
        /// <summary>
        /// Gives Password an empty sensitive value, so it is not null right after construction.
        /// </summary>
        public ProxyResource()
        {
            Password = new SensitiveValue();
        }

        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string ProxyType { get; set; }

        public string Username { get; set; }
        public SensitiveValue Password { get; set; }
        public SpaceId SpaceId { get; set; }
    }
}
