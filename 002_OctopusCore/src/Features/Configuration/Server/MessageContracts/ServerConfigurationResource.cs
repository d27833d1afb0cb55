/*
 * A resource exposing only the configured server URI.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts;

[MessageContract]
public class ServerConfigurationResource : Resource
{
    public string ServerUri { get; set; }
}
