/*
 * Supplies the single route for the latest worker tool images, built by RouteForApi when Index is
 * read.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct WorkerToolsLatestImagesRoutes
    {
        readonly RouteBuilder routeBuilder;

        public WorkerToolsLatestImagesRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Index => routeBuilder.RouteForApi("workertoolslatestimages");
    }
}
