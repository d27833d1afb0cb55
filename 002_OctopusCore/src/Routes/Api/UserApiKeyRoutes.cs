/*
 * Builds the API key template nested under a user, with an optional key id and skip and take query
 * values.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UserApiKeyRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UserApiKeyRoutes()
        {
            routeBuilder = default;
        }

        public string Template => routeBuilder.RouteForApi("users/{userId}/apikeys{/id}{?skip,take}");
    }
}
