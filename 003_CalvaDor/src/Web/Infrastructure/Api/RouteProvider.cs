/*
 * On each call, resolves a routes object of type TRoutes from the Autofac scope and passes it to
 * routeGetter to produce the route string.
 */
using System;
using Autofac;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class RouteProvider
    {
        private readonly IComponentContext scope;

        public RouteProvider(IComponentContext scope)
        {
            this.scope = scope;
        }

        public string GetRoute<TRoutes>(Func<TRoutes, string> routeGetter)
        {
            return routeGetter(scope.Resolve<TRoutes>());
        }
    }
}
