/*
 * Prefixes each template with "~/app#/", so "users/register/{invitation}" becomes
 * "~/app#/users/register/{invitation}".
 */
namespace CalvaDor.Web.Routes.Web
{
    public abstract class SystemRoutes
    {
        protected string Route(string template)
        {
            return "~/app#/" + template;
        }
    }
}
