/*
 * Builds system-level routes for the Let's Encrypt configuration and for disabling it.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class LetsEncryptConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("letsencryptconfiguration");
        public string Disable => Route("letsencryptconfiguration/disable");
    }
}
