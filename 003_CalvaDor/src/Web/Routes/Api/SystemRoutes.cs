/*
 * Base for routes outside any space: Route only prefixes ~/api/, so users/me becomes
 * ~/api/users/me.
 */
namespace CalvaDor.Web.Routes.Api
{
    public abstract class SystemRoutes
    {
        protected string Route(string template)
        {
            return "~/api/" + template;
        }
    }
}
