/*
 * Gives subclasses a Route that hands each template to SpaceScopedRouteBuilder with the "~/api"
 * root.
 */
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public abstract class MixedScopeRoutes
    {
        protected string Route(string template)
        {
            return SpaceScopedRouteBuilder.Route("~/api", template);
        }
    }
}
