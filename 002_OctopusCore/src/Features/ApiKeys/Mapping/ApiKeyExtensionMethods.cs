/*
 * Maps a stored ApiKey to the two API resources that describe it. Both copy the id, dates,
 * purpose, user id and audit metadata, and both add a self link resolved from the user API keys
 * route with the key id and user id. ToApiKeyResource also exposes a SensitiveValue marked as
 * present with only the stored hint, while ToApiKeyCreatedResource leaves that property unset
 * here.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApiKeys.Mapping;

static class ApiKeyExtensionMethods
{
    /// <summary>
    /// This shouldn't be mapped with automapper since it would inadvertently add MetaData that we don't want to return
    /// for our other resources (i.e. we'd return it for MachineResource too)
    /// </summary>
    public static ApiKeyResource ToApiKeyResource(this ApiKey source)
    {
        // The last-modified user and time come from the document metadata rather than from
        // properties of the key itself.
        var metaData = source.GetMetadata();

        var apiKeyResource = new ApiKeyResource
        {
            Id = source.Id,
            Created = source.Created,
            Expires = source.Expires,
            Purpose = source.Purpose,
            UserId = source.UserId.Value,
            LastModifiedBy = metaData.LastModifiedBy,
            LastModifiedOn = metaData.LastModifiedOn,
            ApiKey = new SensitiveValue { HasValue = true, Hint = source.ApiKeyHint },
            Links = LinkCollection.Self(UrlTemplate.Resolve(
                Route.Api.ForSystem().UserApiKeys.Template,
                new
                {
                    id = source.Id,
                    userId = source.UserId
                },
                false))
        };
        return apiKeyResource;
    }

    /// <summary>
    /// Mirrors ToApiKeyResource except for the ApiKey value, which this method does not set.
    /// </summary>
    public static ApiKeyCreatedResource ToApiKeyCreatedResource(this ApiKey source)
    {
        var metaData = source.GetMetadata();

        var apiKeyResource = new ApiKeyCreatedResource
        {
            Id = source.Id,
            Created = source.Created,
            Expires = source.Expires,
            Purpose = source.Purpose,
            UserId = source.UserId.Value,
            LastModifiedBy = metaData.LastModifiedBy,
            LastModifiedOn = metaData.LastModifiedOn,
            Links = LinkCollection.Self(UrlTemplate.Resolve(
                Route.Api.ForSystem().UserApiKeys.Template,
                new
                {
                    id = source.Id,
                    userId = source.UserId
                },
                false))
        };
        return apiKeyResource;
    }
}
