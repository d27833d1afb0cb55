/*
 * Lists the versioned signing key API routes; each path carries a v1 suffix after the action.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Newtonsoft.Json;

namespace Octopus.Core.Routes.Api
{
    public readonly struct SigningKeyRoutes
    {
        readonly RouteBuilder routeBuilder;

        public SigningKeyRoutes()
        {
            routeBuilder = default;
        }

        public string Index => routeBuilder.RouteForApi("signingkeys/v1");
        public string Rotate => routeBuilder.RouteForApi("signingkeys/rotate/v1");
        /// <summary>
        /// Revoke places the {id} variable mid-path, before the revoke/v1 suffix.
        /// </summary>
        public string Revoke => routeBuilder.RouteForApi("signingkeys/{id}/revoke/v1");
    }
}
