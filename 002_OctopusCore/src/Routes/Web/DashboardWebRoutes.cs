/*
 * Holds the fixed dashboard path ~/app, built without RouteBuilder and without any space segment.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct DashboardWebRoutes
    {
        public DashboardWebRoutes()
        {
        }

        public readonly string Index = "~/app";
    }
}
