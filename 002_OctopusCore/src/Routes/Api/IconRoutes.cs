/*
 * Builds icon list and category routes that carry a cache-busting query value.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct IconRoutes
    {
        readonly RouteBuilder routeBuilder;
        public IconRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// Each access calls CacheBuster.MakeKey anew and embeds its result as a literal cb value,
        /// not as a template variable.
        /// </summary>
        public string All => routeBuilder.RouteForApi($"icons/all?cb={CacheBuster.MakeKey()}");
        public string Categories => routeBuilder.RouteForApi($"icons/categories?cb={CacheBuster.MakeKey()}");
    }
}
