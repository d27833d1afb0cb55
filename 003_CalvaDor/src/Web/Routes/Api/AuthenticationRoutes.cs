/*
 * Builds the authentication routes through the inherited Route: index, per-id metadata and the
 * login-initiated check.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class AuthenticationRoutes : SystemRoutes
    {
        public string Index => Route("authentication");
        public string Metadata => Route("authentication/{id}/metadata");
        public string LoginInitiated => Route("authentication/checklogininitiated");
    }
}
