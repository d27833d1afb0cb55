/*
 * Builds API route templates for certificate configuration entries: a combined Template with an
 * optional id, a paged Index, a single-item Get and a PublicCer path.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct CertificateConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public CertificateConfigurationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("configuration/certificates{/id}{?skip,take}");
        
        public string Index => routeBuilder.RouteForApi("configuration/certificates{?skip,take}");
        
        public string Get => routeBuilder.RouteForApi("configuration/certificates/{id}");

        /// <summary>
        /// Here {id} is a required segment before public-cer, so the template cannot expand without
        /// an id.
        /// </summary>
        public string PublicCer => routeBuilder.RouteForApi("configuration/certificates/{id}/public-cer");
    }
}
