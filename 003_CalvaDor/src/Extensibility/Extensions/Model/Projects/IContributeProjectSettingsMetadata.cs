using CalvaDor.Extensibility.Metadata;

namespace CalvaDor.Extensibility.Extensions.Model.Projects;

/// <summary>
/// An extension that keeps settings on projects: its id and name, and the settings it offers,
/// which the project settings screens draw as a form.
/// </summary>
public interface IContributeProjectSettingsMetadata
{
    string ExtensionId { get; }

    string ExtensionName { get; }

    List<PropertyMetadata>? Properties { get; }
}
