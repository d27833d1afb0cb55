/*
 * Returns a fixed API root path without using a RouteBuilder.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct HomeRoutes
    {
        public string Index => "~/api";
    }
}
