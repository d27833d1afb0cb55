using Octopus.Data.Model.Configuration;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// A configuration set whose settings travel as a <typeparamref name="TResource"/>, which also
/// describes its fields.
/// </summary>
public abstract class ConfigurationSettingsProvider<TResource> : IConfigurationSettingsProvider
{
    public abstract string Id { get; }

    public abstract string ConfigurationSetName { get; }

    public abstract string Description { get; }

    public virtual Type MetadataResourceType => typeof(TResource);

    public abstract ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken);

    public abstract object GetResource();

    public abstract Task ModifyFromResource(object resource, CancellationToken cancellationToken);
}

/// <summary>
/// A configuration set kept in one settings document: the resource is mapped from the stored
/// <typeparamref name="TModel"/>, and a resource sent back changes that document, which is then
/// stored again.
/// </summary>
public abstract class ConfigurationSettingsProvider<TModel, TResource, TDocumentStore> : ConfigurationSettingsProvider<TResource>
    where TModel : class, IConfigurationDocument
    where TDocumentStore : IConfigurationDocumentStore<TModel>
{
    protected ConfigurationSettingsProvider(TDocumentStore configurationDocumentStore)
    {
        ConfigurationDocumentStore = configurationDocumentStore;
    }

    protected TDocumentStore ConfigurationDocumentStore { get; }

    protected abstract TResource MapToResource(TModel model);

    protected abstract void ModifyModel(TResource resource, TModel model);

    public override object GetResource() => MapToResource(LoadModel(ConfigurationDocumentStore.GetConfiguration()))!;

    public override async Task ModifyFromResource(object resource, CancellationToken cancellationToken)
    {
        var model = LoadModel(await ConfigurationDocumentStore.GetConfigurationAsync(cancellationToken));
        ModifyModel((TResource)resource, model);
        await ConfigurationDocumentStore.SetConfiguration(model, cancellationToken);
    }

    TModel LoadModel(TModel? model)
        => model ?? throw new InvalidOperationException($"The configuration document '{ConfigurationDocumentStore.Id}' ({typeof(TModel).Name}) has not been stored.");
}
