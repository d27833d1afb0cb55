/*
 * A single summary entry; Value is an object so it can hold any provider value or the mask string.
 */
namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    public class ServerConfigurationValueResource
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public string Description { get; set; }
    }
}
