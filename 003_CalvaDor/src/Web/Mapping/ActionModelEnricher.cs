/*
 * Wraps a delegate as a model enricher: the constructor captures a mapping context, a resource
 * mapper and an action, and each EnrichModel call passes the model and resource plus those same
 * captured instances to the action.
 */
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Web.Mapping
{
    public class ActionModelEnricher<TResource, TModel> : IModelEnricher<TResource, TModel>
        where TResource : class
        where TModel : class
    {
        readonly IResourceMappingContext context;
        readonly IResourceMapper resourceMapper;
        readonly System.Action<TModel, TResource, IResourceMappingContext, IResourceMapper> action;

        public ActionModelEnricher(IResourceMappingContext context, IResourceMapper resourceMapper,
            System.Action<TModel, TResource, IResourceMappingContext, IResourceMapper> action)
        {
            this.context = context;
            this.resourceMapper = resourceMapper;
            this.action = action;
        }

        public void EnrichModel(TModel model, TResource resource)
        {
            // A null action is only noticed here, as a NullReferenceException on the first call.
            action(model, resource, context, resourceMapper);
        }
    }
}
