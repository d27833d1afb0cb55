/*
 * Builds the registration route, with the invitation as a path placeholder.
 */
namespace CalvaDor.Web.Routes.Web
{
    public class UserRoutes : SystemRoutes
    {
        public string Register => Route("users/register/{invitation}");
    }
}
