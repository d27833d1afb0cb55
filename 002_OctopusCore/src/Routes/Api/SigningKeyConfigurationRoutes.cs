/*
 * Supplies the one API template for signing key configuration, passed through RouteForApi on each
 * read of Template.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Newtonsoft.Json;

namespace Octopus.Core.Routes.Api
{
    public readonly struct SigningKeyConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public SigningKeyConfigurationRoutes()
        {
            routeBuilder = default;
        }

        public string Template => routeBuilder.RouteForApi("signingkeyconfiguration");
    }
}
