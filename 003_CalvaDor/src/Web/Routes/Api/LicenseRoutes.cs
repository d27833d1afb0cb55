/*
 * Builds system-level routes for the current license and its status.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class LicenseRoutes : SystemRoutes
    {
        public string Current => Route("licenses/licenses-current");
        public string CurrentStatus => Route("licenses/licenses-current-status");
    }
}
