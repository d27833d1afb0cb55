/*
 * Returns the fixed API root "~/api" directly, with no base class or builder.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class HomeRoutes
    {
        public string Index => "~/api";
    }
}
