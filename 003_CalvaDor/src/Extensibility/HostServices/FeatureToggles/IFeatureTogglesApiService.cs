// The project's feature toggles extension API, written from its implementation (FeatureTogglesApiService): the toggle reads it offers extensions.
namespace CalvaDor.Extensibility.HostServices.FeatureToggles;

/// <summary>
/// Lets an extension ask whether a server-side feature toggle is on.
/// </summary>
public interface IFeatureTogglesApiService
{
    bool IsCalamariAzureWebAppNetCoreFeatureToggleEnabled();
}
