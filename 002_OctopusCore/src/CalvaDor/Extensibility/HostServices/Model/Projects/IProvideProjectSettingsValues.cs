using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Extensibility.HostServices.Model.Projects;

/// <summary>
/// Reads the settings an extension keeps on a project, as the extension's own type; the type's
/// default when the project holds none for it.
/// </summary>
public interface IProvideProjectSettingsValues
{
    T? GetSettings<T>(string extensionId, ProjectId projectId);
}
