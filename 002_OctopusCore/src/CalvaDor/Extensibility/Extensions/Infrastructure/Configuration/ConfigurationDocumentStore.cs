using Octopus.Data.Model.Configuration;
using Octopus.Data.Storage.Configuration;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// Base of the stores of one settings document: a derived store names the document's
/// <see cref="Id"/> and reads or changes single properties through <see cref="GetProperty{TProperty}"/>
/// and <see cref="SetProperty"/>. Every read goes to the configuration store, so a change made
/// through another instance is seen at once.
/// </summary>
public abstract class ConfigurationDocumentStore<TDocument> : IConfigurationDocumentStore<TDocument>
    where TDocument : class, IConfigurationDocument
{
    readonly IConfigurationStore configurationStore;

    protected ConfigurationDocumentStore(IConfigurationStore configurationStore)
    {
        this.configurationStore = configurationStore;
    }

    public abstract string Id { get; }

    public TDocument? GetConfiguration() => configurationStore.Get<TDocument>(Id);

    public async Task<TDocument?> GetConfigurationAsync(CancellationToken cancellationToken)
        => await configurationStore.GetAsync<TDocument>(Id, cancellationToken);

    object? IConfigurationDocumentStore.GetConfiguration() => GetConfiguration();

    async Task<object?> IConfigurationDocumentStore.GetConfigurationAsync(CancellationToken cancellationToken)
        => await GetConfigurationAsync(cancellationToken);

    /// <summary>
    /// Stores <paramref name="config"/>, which must be a <typeparamref name="TDocument"/>: it
    /// updates the stored document, or creates it when none is stored yet.
    /// </summary>
    public virtual async Task SetConfiguration(object config, CancellationToken cancellationToken)
    {
        if (config is not TDocument document)
            throw new ArgumentException($"The configuration for '{Id}' must be a {typeof(TDocument).Name}, not a {config?.GetType().Name ?? "null"}.", nameof(config));

        if (await configurationStore.GetAsync<TDocument>(Id, cancellationToken) is null)
            await configurationStore.CreateAsync(document, cancellationToken);
        else
            await configurationStore.UpdateAsync(document, cancellationToken);
    }

    protected TProperty GetProperty<TProperty>(Func<TDocument, TProperty> getter) => getter(LoadRequired());

    protected async Task<TProperty> GetPropertyAsync<TProperty>(Func<TDocument, TProperty> getter, CancellationToken cancellationToken)
        => getter(await LoadRequiredAsync(cancellationToken));

    /// <summary>
    /// Reads one property when the document is stored; returns false, with the default value,
    /// when it is not.
    /// </summary>
    protected bool TryGetProperty<TProperty>(Func<TDocument, TProperty> getter, out TProperty value)
    {
        var document = GetConfiguration();
        if (document is null)
        {
            value = default!;
            return false;
        }

        value = getter(document);
        return true;
    }

    /// <summary>
    /// Loads the document, lets <paramref name="callback"/> change it and stores it again.
    /// </summary>
    protected virtual void SetProperty(Action<TDocument> callback)
    {
        var document = LoadRequired();
        callback(document);
        configurationStore.Update(document);
    }

    protected virtual async Task SetPropertyAsync(Action<TDocument> callback, CancellationToken cancellationToken)
    {
        var document = await LoadRequiredAsync(cancellationToken);
        callback(document);
        await configurationStore.UpdateAsync(document, cancellationToken);
    }

    TDocument LoadRequired() => GetConfiguration() ?? throw Missing();

    async Task<TDocument> LoadRequiredAsync(CancellationToken cancellationToken)
        => await GetConfigurationAsync(cancellationToken) ?? throw Missing();

    InvalidOperationException Missing()
        => new($"The configuration document '{Id}' ({typeof(TDocument).Name}) has not been stored.");
}
