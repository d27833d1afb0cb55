/*
 * Builds fixed API routes for dynamic extension scripts and for feature values and metadata.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DynamicExtensionsRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DynamicExtensionsRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// These constants hold plain relative paths with no template variables. The three
        /// properties therefore expand to constant strings, provided the RouteBuilder is unchanged.
        /// </summary>
        const string DynamicExtensionsScripts = "dynamic-extensions/scripts";
        const string DynamicExtensionsFeaturesValues = "dynamic-extensions/features/values";
        const string DynamicExtensionsFeaturesMetadata = "dynamic-extensions/features/metadata";

        public string Scripts => routeBuilder.RouteForApi(DynamicExtensionsScripts);
        public string FeaturesValues => routeBuilder.RouteForApi(DynamicExtensionsFeaturesValues);
        public string FeaturesMetadata => routeBuilder.RouteForApi(DynamicExtensionsFeaturesMetadata);
    }
}
