using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Extensibility.HostServices.Model.Projects;

/// <summary>
/// Reads an extension's settings stored on a project, as the caller's type; default when the project has none for it.
/// </summary>
public interface IProvideProjectSettingsValues
{
    T? GetSettings<T>(string extensionId, ProjectId projectId);
}
