/*
 * Gets and sets the settings for dynamic extension scripts.
 */
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.DynamicExtensions
{
    public interface IDynamicExtensionsScriptsConfigurationStore
    {
        DynamicExtensionsSettings GetSettings();
        void SetSettings(DynamicExtensionsSettings settings);
    }
}
