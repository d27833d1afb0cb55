/*
 * Gives the one API route listing deployment target types for step packages, built by RouteForApi
 * on each read.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct StepPackageDeploymentTargetTypesRoutes
    {
        readonly RouteBuilder routeBuilder;

        public StepPackageDeploymentTargetTypesRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }
        public string Index => routeBuilder.RouteForApi("steps/deploymenttargets");
    }
}
