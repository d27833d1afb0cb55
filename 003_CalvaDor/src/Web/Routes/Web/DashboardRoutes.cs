/*
 * Holds a fixed app root path with no space and no constructor dependencies.
 */
namespace CalvaDor.Web.Routes.Web
{
    public class DashboardRoutes
    {
        public string Index = "~/app";
    }
}
