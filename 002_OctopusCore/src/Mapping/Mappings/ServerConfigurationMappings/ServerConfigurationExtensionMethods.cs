/*
 * Converts the stored server configuration into its API resource, carrying last-modified metadata
 * and a system-level self link that has no entity id.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.ServerConfigurationMappings;

public static class ServerConfigurationExtensionMethods
{
    public static ServerConfigurationResource ToServerConfigurationResource(this ServerConfiguration source)
    {
        var metadata = source.GetMetadata();

        var serverConfigurationResource = new ServerConfigurationResource
        {
            Id = source.Id,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            ServerUri = !string.IsNullOrEmpty(source.ServerUri) ? source.ServerUri : string.Empty,
            Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().ServerConfiguration.Template, new { }))
        };

        return serverConfigurationResource;
    }
}
