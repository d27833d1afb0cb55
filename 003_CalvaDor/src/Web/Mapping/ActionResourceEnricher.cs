/*
 * Wraps a delegate as a resource enricher: the constructor captures a mapping context, a resource
 * mapper, the route set and an action. Each EnrichResource call hands the model and resource to
 * the action together with those captured instances, so the action can also build links from the
 * routes.
 */
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Routes;

namespace CalvaDor.Web.Mapping
{
    public class ActionResourceEnricher<TResource, TModel> : IResourceEnricher<TResource, TModel>
        where TResource : class 
        where TModel : class
    {
        readonly IResourceMappingContext context;
        readonly IResourceMapper resourceMapper;
        readonly AllRoutes routes;
        readonly System.Action<TModel, TResource, IResourceMappingContext, IResourceMapper, AllRoutes> action;

        public ActionResourceEnricher(IResourceMappingContext context, IResourceMapper resourceMapper, AllRoutes routes, System.Action<TModel, TResource, IResourceMappingContext, IResourceMapper, AllRoutes> action)
        {
            this.context = context;
            this.resourceMapper = resourceMapper;
            this.routes = routes;
            this.action = action;
        }

        public void EnrichResource(TModel model, TResource resource)
        {
            // The same context, mapper and routes objects are shared by every call on this
            // instance.
            action(model, resource, context, resourceMapper, routes);
        }
    }
}
