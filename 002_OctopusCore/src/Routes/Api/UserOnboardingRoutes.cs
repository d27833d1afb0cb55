/*
 * Supplies the single user onboarding API route, built by RouteForApi on each read.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UserOnboardingRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UserOnboardingRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }
        public string Template => routeBuilder.RouteForApi("useronboarding");
    }
}
