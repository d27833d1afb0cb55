namespace CalvaDor.Extensibility.HostServices.Mapping;

/// <summary>
/// What a mapping contributor declares its mappings with: each call starts the mapping of one
/// resource type to one model type.
/// </summary>
public interface IResourceMappingsBuilder
{
    IResourceMappingBuilder<TResource, TModel> Map<TResource, TModel>()
        where TResource : class
        where TModel : class;
}
