/*
 * Exposes a ResourceMappingBuilder through the IResourceMappingBuilder interface. Each method
 * forwards its arguments unchanged to the matching method on the wrapped builder via UpdateBuilder
 * and returns this wrapper. Chained calls therefore keep going through the interface, while all
 * configuration accumulates in the one wrapped builder.
 */
using System;
using System.Linq.Expressions;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Routes;

namespace CalvaDor.Web.Mapping
{
    public class PluginResourceMappingBuilder<TResource, TModel> : IResourceMappingBuilder<TResource, TModel>
        where TResource : class
        where TModel : class
    {
        readonly ResourceMappingBuilder<TResource, TModel> builder;

        public PluginResourceMappingBuilder(ResourceMappingBuilder<TResource, TModel> builder)
        {
            this.builder = builder;
        }
        
        /// <summary>
        /// The callback sees only the model and resource, with no mapping context or mapper.
        /// </summary>
        public IResourceMappingBuilder<TResource, TModel> EnrichResource(System.Action<TModel, TResource> callback)
        {
            return UpdateBuilder(d => d.EnrichResource(callback));
        }

        /// <summary>
        /// The constraint ties the enricher type to this same resource and model pair before it
        /// reaches the wrapped builder.
        /// </summary>
        public IResourceMappingBuilder<TResource, TModel> EnrichResource<TResourceEnricher>()
            where TResourceEnricher : IResourceEnricher<TResource, TModel>
        {
            return UpdateBuilder(d => d.EnrichResource<TResourceEnricher>());
        }

        public IResourceMappingBuilder<TResource, TModel> EnrichModel(
            System.Action<TModel, TResource> callback)
        {
            return UpdateBuilder(d => d.EnrichModel(callback));
        }

        public IResourceMappingBuilder<TResource, TModel> EnrichModel<TModelEnricher>()
            where TModelEnricher : IModelEnricher<TResource, TModel>
        {
            return UpdateBuilder(d => d.EnrichModel<TModelEnricher>());
        }

        public IResourceMappingBuilder<TResource, TModel> DoNotMap<TProperty>(
            Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            return UpdateBuilder(d => d.DoNotMap(propertyAccessor));
        }

        public IResourceMappingBuilder<TResource, TModel> AllowReuseExisting<TProperty>(
            Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            return UpdateBuilder(d => d.AllowReuseExisting(propertyAccessor));
        }

        /// <summary>
        /// Both sub-types must be classes deriving from the builder's resource and model types.
        /// </summary>
        public IResourceMappingBuilder<TResource, TModel> IncludeSubType<TResourceSub, TModelSub>()
            where TResourceSub : class, TResource
            where TModelSub : class, TModel
        {
            return UpdateBuilder(d => d.IncludeSubType<TResourceSub, TModelSub>());
        }

        /// <summary>
        /// The wrapped builder's return value is discarded, so only changes it makes to itself
        /// last; returning this keeps callers on the wrapper.
        /// </summary>
        IResourceMappingBuilder<TResource, TModel> UpdateBuilder(
            Func<ResourceMappingBuilder<TResource, TModel>, ResourceMappingBuilder<TResource, TModel>> updateAction)
        {
            updateAction(builder);
            return this;
        }

    }
}
