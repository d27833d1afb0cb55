/*
 * Gives the UI registration path; reached through SystemScopedWebRoutes with a default builder, it
 * resolves to ~/app#/users/register/{invitation}.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct UserWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public UserWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Register => routeBuilder.RouteForWeb("users/register/{invitation}");
    }
}
