/*
 * Holds the shared RouteTemplateKey string, "RouteTemplate", as a static field.
 */
namespace CalvaDor.Web.Middleware
{
    public static class HttpContextKeys
    {
        public static string RouteTemplateKey = "RouteTemplate";
    }
}
