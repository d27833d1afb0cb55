/*
 * Static entry point holding one shared factory each for API, web and external routes.
 */
namespace Octopus.Core.Routes
{
    public static class Route
    {
        public static ApiRoutesFactory Api { get; } = new ApiRoutesFactory();
        public static WebRoutesFactory Web { get; } = new WebRoutesFactory();
        public static ExternalRoutes External { get; } = new ExternalRoutes();
    }
}
