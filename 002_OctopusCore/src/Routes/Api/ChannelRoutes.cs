/*
 * Builds channel API routes: an obsolete top-level Template_v1 and a version rule test route.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ChannelRoutes
    {
        readonly RouteBuilder routeBuilder;

        public ChannelRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        [Obsolete("Channels navigation should be relative to project")]
        public string Template_v1 => routeBuilder.RouteForApi("channels{/id}{?skip,take,ids,partialName}");
        
        /// <summary>
        /// All rule-test inputs are optional query variables, omitted when not supplied.
        /// </summary>
        public string VersionRuleTest => routeBuilder.RouteForApi("channels/rule-test{?version,versionRange,preReleaseTag,feetType}");
    }
}
