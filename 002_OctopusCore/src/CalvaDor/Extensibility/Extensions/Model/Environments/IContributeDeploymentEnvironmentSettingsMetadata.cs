using CalvaDor.Extensibility.Metadata;

namespace CalvaDor.Extensibility.Extensions.Model.Environments;

/// <summary>
/// An extension that keeps settings on environments: its id and name, and the settings it offers,
/// which the environment screens draw as a form.
/// </summary>
public interface IContributeDeploymentEnvironmentSettingsMetadata
{
    string ExtensionId { get; }

    string ExtensionName { get; }

    List<PropertyMetadata>? Properties { get; }
}
