namespace CalvaDor.Extensibility.HostServices.Model.Environments;

/// <summary>
/// Reads the settings an extension keeps on an environment, as the extension's own type; the
/// type's default when the environment holds none for it.
/// </summary>
public interface IProvideDeploymentEnvironmentSettingsValues
{
    T? GetSettings<T>(string extensionId, string deploymentEnvironmentId);
}
