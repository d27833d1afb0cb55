/*
 * Wraps a configuration settings provider as an identifiable, persistable object for access
 * checks. It copies the provider's Id, derives the permission needed to view it and whether it is
 * hidden, and captures these once at construction.
 */
using Octopus.Core.Configuration;
using Octopus.Core.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    public class ConfigurationSetting : IId, ICanBePersisted
    {
        public ConfigurationSetting(IConfigurationSettingsProvider provider)
        {
            Id = provider.Id;
            RequiredPermission = SetRequiredPermission(provider);
            // The flag is true only when the provider implements IHiddenConfigurationSettings and
            // reports IsHidden true; otherwise it is false.
            IsHidden = provider is IHiddenConfigurationSettings { IsHidden: true };
        }

        public Permission? RequiredPermission { get; set; }
        public string Id { get; }
        public bool IsHidden { get; set; }

        static Permission? SetRequiredPermission(IConfigurationSettingsProvider resource)
        {
            // This one provider Id always requires AdministerSystem, even if the provider declares
            // its own permission.
            if (resource.Id == "authentication-octopusid")
                return Permission.AdministerSystem;

            // Any other provider that does not implement IRequiresPermission gets null here,
            // meaning no system permission is recorded.
            return (resource as IRequiresPermission)?.RequiredSystemPermission;
        }
    }
}
