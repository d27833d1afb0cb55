namespace CalvaDor.Extensibility.HostServices.Mapping;

/// <summary>
/// Fills in parts of a resource from its model after the property mappings have run. Both type
/// arguments are contravariant: an enricher for a base resource and model also serves the derived
/// types a mapping includes.
/// </summary>
public interface IResourceEnricher<in TResource, in TModel>
{
    void EnrichResource(TModel model, TResource resource);
}
