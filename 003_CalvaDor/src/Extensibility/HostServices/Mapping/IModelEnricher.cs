namespace CalvaDor.Extensibility.HostServices.Mapping;

/// <summary>
/// Fills in parts of a model from the resource it was mapped from, after the property mappings have
/// run. Both type arguments are contravariant: an enricher for a base resource and model also
/// serves the derived types a mapping includes.
/// </summary>
public interface IModelEnricher<in TResource, in TModel>
{
    void EnrichModel(TModel model, TResource resource);
}
