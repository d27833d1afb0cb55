/*
 * Offers one shared set of web route groups outside any space; Spaces and Users get default
 * builders, and Dashboards returns the fixed ~/app path.
 */
using Octopus.Core.Routes.Web;

namespace Octopus.Core.Routes
{
    public class SystemScopedWebRoutes
    {
        // Singleton as there is nothing stateful here
        internal static SystemScopedWebRoutes Instance { get; } = new();

        private SystemScopedWebRoutes()
        {
        }

        public DashboardWebRoutes Dashboards => new();
        public UserWebRoutes Users => new();
        public SpaceWebRoutes Spaces => new();
    }
}
