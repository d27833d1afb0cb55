namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// A configuration set shown and changed through the configuration API: its id, name and
/// description, the type that describes its fields, its current values, and its settings as a
/// resource that can be read and written back.
/// </summary>
public interface IConfigurationSettingsProvider
{
    string Id { get; }

    string ConfigurationSetName { get; }

    string Description { get; }

    /// <summary>
    /// The type whose properties describe the fields of <see cref="GetResource"/>.
    /// </summary>
    Type MetadataResourceType { get; }

    ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken);

    object GetResource();

    Task ModifyFromResource(object resource, CancellationToken cancellationToken);
}
