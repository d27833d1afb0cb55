/*
 * Builds the single system-level route listing external security group providers.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class ExternalSecurityGroupProviderRoutes : SystemRoutes
    {
        public string Index => Route("externalsecuritygroupproviders");
    }
}
