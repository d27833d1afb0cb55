/*
 * Gets and sets the enabled flag and the configuration base URL for dynamic extension checks.
 */
namespace Octopus.Core.DynamicExtensions
{
    public interface IDynamicExtensionsChecksConfigurationStore
    {
        bool GetIsEnabled();
        void SetIsEnabled(bool isEnabled);
        string GetConfigurationBaseUrl();
        void SetConfigurationBaseUrl(string baseUrl);
    }
}
