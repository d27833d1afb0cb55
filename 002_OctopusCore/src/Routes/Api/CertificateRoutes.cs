/*
 * Builds RFC 6570 API route templates for certificates. These cover listing, fetching, exporting,
 * archiving and unarchiving, usage lookup and replacement. Every property recomputes its string
 * through the shared RouteBuilder.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct CertificateRoutes
    {
        readonly RouteBuilder routeBuilder;

        public CertificateRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// The {/id} expansion adds "/value" only when id is set, so one template serves both the
        /// collection and a single certificate.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("certificates{/id}{?skip,take,search,archived,tenant,firstResult,orderBy,ids,partialName}");

        // We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("certificates{?skip,take,search,archived,tenant,firstResult,orderBy,ids,partialName}");

        public string Get => routeBuilder.RouteForApi("certificates/{id}");
        
        public string All => routeBuilder.RouteForApi("certificates/all");
        
        /// <summary>
        /// Every export option is an optional query variable and is left out of the URI when
        /// undefined, for example giving ".../export?format=x".
        /// </summary>
        public string Export => routeBuilder.RouteForApi("certificates/{id}/export{?format,password,includePrivateKey,pemOptions}");
        
        /// <summary>
        /// Archive and Unarchive are separate paths with no query, so the action is chosen by the
        /// path alone.
        /// </summary>
        public string Archive => routeBuilder.RouteForApi("certificates/{id}/archive");
        
        public string Unarchive => routeBuilder.RouteForApi("certificates/{id}/unarchive");
        
        public string Usages => routeBuilder.RouteForApi("certificates/{id}/usages");
        
        public string Replace => routeBuilder.RouteForApi("certificates/{id}/replace");
    }
}
