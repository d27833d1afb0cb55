/*
 * Yields the API key search template; the builder stays at its default with no space id, so the
 * path begins ~/api/apikeys.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ApiKeyRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ApiKeyRoutes()
        {
        }

        public string Template => routeBuilder.RouteForApi("apikeys{?skip,take,partialPurpose,neverExpire,hasExpired,willExpireInDays,userId}");
    }
}
