using Octopus.Core.Routes.Web;

namespace Octopus.Core.Routes
{
    /// <summary>
    /// Holds the web routes that may appear with or without a space, depending on the builder
    /// passed in.
    /// </summary>
    public class MixedScopedWebRoutes
    {
        /// <summary>
        /// A set of routes which can reside in any space
        /// </summary>
        public MixedScopedWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        private readonly RouteBuilder routeBuilder;

        /// <summary>
        /// Task pages follow the builder's space, which may be absent.
        /// </summary>
        public TaskWebRoutes Tasks => new(routeBuilder);
    }
}
