/*
 * Exposes system-scoped routes to create, list, read and revoke a user's API keys. Every route
 * carries the same PreventUnauthorizedAccessToOtherUsers rule, keyed on the userId route segment.
 * Revocation runs in the background.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ApiKeysNancyModule : OctopusNancyModule
    {
        public ApiKeysNancyModule() : base(RouteScoping.System)
        {
            // Creation goes through a custom action rather than the generic Create handler.
            Post["/users/{userId}/apikeys"] = () => CustomAction<ApiKeyResource, CreateApiKeyAction>()
                .WithDescription("Generates a new API key for the specified user. The API key returned in the result must be saved by the caller, as it cannot be retrieved subsequently from the Calvador.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("userId", false));

            // The listing uses a custom query responder with a default page size, and builds its
            // link template from ApiKeyRoutes.Template.
            Get["/users/{userId}/apikeys"] = () => CustomQuery<ApiKeyResource, IndexApiKeysResponder>()
                .WithDescription("Lists all API keys for a user, returning the most recent results first.")
                .WithLinkTemplate<CustomQueryResponseDescriptor<IndexApiKeysResponder>, ApiKeyRoutes>(r => r.Template)
                .WithDefaultItemsPerPage()
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("userId", false));

            Get["/users/{userId}/apikeys/{id}"] = () => Load<ApiKey, ApiKeyResource>()
                .WithDescription("Gets a API key by ID.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("userId", false));

            // Revocation is the only route here that also attaches AuthCacheIsInvalidated, so
            // deleting a key is tied to invalidating the auth cache.
            Delete["/users/{userId}/apikeys/{id}"] = () => DeleteOnBackground<ApiKey, ApiKeyResource>()
                .WithDescription("Revokes an existing API key.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("userId", false))
                .WithRule(new AuthCacheIsInvalidated());
        }
    }
}
