namespace CalvaDor.Extensibility.HostServices.Model.Environments;

/// <summary>
/// Reads an extension's settings stored on a deployment environment, as the caller's type; default when the environment has none for it.
/// </summary>
public interface IProvideDeploymentEnvironmentSettingsValues
{
    T? GetSettings<T>(string extensionId, string deploymentEnvironmentId);
}
