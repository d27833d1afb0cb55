using System.Linq.Expressions;

namespace CalvaDor.Extensibility.HostServices.Mapping;

/// <summary>
/// Declares how one resource type maps to and from one model type: properties left out or reused,
/// enrichment steps run after the property mappings, and sub-types that share the mapping. Each
/// call returns the builder, so declarations chain.
/// </summary>
public interface IResourceMappingBuilder<TResource, TModel>
    where TResource : class
    where TModel : class
{
    IResourceMappingBuilder<TResource, TModel> EnrichResource(Action<TModel, TResource> callback);

    IResourceMappingBuilder<TResource, TModel> EnrichResource<TResourceEnricher>()
        where TResourceEnricher : IResourceEnricher<TResource, TModel>;

    IResourceMappingBuilder<TResource, TModel> EnrichModel(Action<TModel, TResource> callback);

    IResourceMappingBuilder<TResource, TModel> EnrichModel<TModelEnricher>()
        where TModelEnricher : IModelEnricher<TResource, TModel>;

    IResourceMappingBuilder<TResource, TModel> DoNotMap<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor);

    IResourceMappingBuilder<TResource, TModel> AllowReuseExisting<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor);

    IResourceMappingBuilder<TResource, TModel> IncludeSubType<TResourceSub, TModelSub>()
        where TResourceSub : class, TResource
        where TModelSub : class, TModel;
}
