/*
 * Builds the API path for generating access tokens; the builder is left at its default, so no
 * space segment appears and the path is ~/api/users/access-token.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Routes.Api
{
    public readonly struct AccessTokenRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public AccessTokenRoutes()
        {
        }

        public string GenerateAccessToken => routeBuilder.RouteForApi("users/access-token");
    }
}
