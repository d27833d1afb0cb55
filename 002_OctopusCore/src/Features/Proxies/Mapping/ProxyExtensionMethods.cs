/*
 * Maps a stored proxy to its API resource, copying its fields, its modification metadata and a
 * self link built from the space's proxy route and the proxy id.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.Mapping;

static class ProxyExtensionMethods
{
    public static ProxyResource ToProxyResource(this Proxy source)
    {
        var metadata = source.GetMetadata();

        // Host and Name fall back to empty strings. The password is reduced to a HasValue flag
        // that is true only for a non-blank value, so the secret itself is not put on the
        // resource.
        return new ProxyResource
        {
            Id = source.Id,
            Host = source.Host ?? string.Empty,
            Name = source.Name ?? string.Empty,
            Port = source.Port,
            ProxyType = source.ProxyType.ToString(),
            SpaceId = source.SpaceId,
            Username = source.Username,

            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,

            Links = LinkCollection.Self(
                UrlTemplate.Resolve(
                    Route.Api.ForSpace(source.SpaceId).Proxies.Get, new {proxyId = source.Id})),

            Password = new()
            {
                HasValue = !string.IsNullOrWhiteSpace(source.Password?.Value)
            }
        };
    }
}
