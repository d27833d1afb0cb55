/*
 * Builds system-level routes for configured certificates: list, single lookup and a per-id
 * public-cer route.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class CertificateConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("configuration/certificates{/id}{?skip,take,ids,partialName}");
        public string Index => Route("configuration/certificates{?skip,take,ids,partialName}");
        public string Get => Route("configuration/certificates/{id}");
        public string PublicCer => Route("configuration/certificates/{id}/public-cer");
    }
}
