/*
 * Exposes the singleton upgrade-check configuration as a settings set named Updates, gated on the
 * AdministerSystem permission. GetConfigurationValues reads the stored document and lists its
 * three settings. MapToResource converts the model to its API resource, and ModifyModel copies the
 * resource's three fields back through the model's Change methods.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration.UpgradeCheck
{
    class UpgradeConfigurationSettingsProvider : ConfigurationSettingsProvider<UpgradeConfiguration, UpgradeConfigurationResource, UpgradeConfigurationStore>, IRequiresPermission
    {
        public UpgradeConfigurationSettingsProvider(UpgradeConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
        }

        public override string Id => UpgradeConfiguration.SingletonId;
        public override string ConfigurationSetName => "Updates";
        public override string Description => "Controls how Octopus checks for upgrades";
        public Permission RequiredSystemPermission => Permission.AdministerSystem;

        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken)
        {
            // The document is read synchronously and the list is wrapped in a completed ValueTask,
            // so the cancellation token is not consulted.
            var upgradeConfiguration = ConfigurationDocumentStore.Get();

            return ValueTask.FromResult(new List<IConfigurationValue> {
                new ConfigurationValue<bool>("Octopus.Upgrades.AllowChecking", upgradeConfiguration.AllowChecking, true, "Check for upgrades"),
                new ConfigurationValue<bool>("Octopus.Upgrades.IncludeStatistics", upgradeConfiguration.IncludeStatistics, false, "Include statistics"),
                new ConfigurationValue<UpgradeNotificationMode>("Octopus.Upgrades.NotificationMode", upgradeConfiguration.NotificationMode, true, "Notification mode")
            });
        }

        protected override UpgradeConfigurationResource MapToResource(UpgradeConfiguration model)
        {
            return model.ToUpgradeConfigurationResource();
        }

        protected override void ModifyModel(UpgradeConfigurationResource resource, UpgradeConfiguration model)
        {
            // Each field goes through its own Change method rather than plain assignment, and all
            // three are copied on every call, so a resource value left at its default overwrites
            // the stored setting.
            model.ChangeAllowChecking(resource.AllowChecking);
            model.ChangeIncludeStatistics(resource.IncludeStatistics);
            model.ChangeNotificationMode(resource.NotificationMode);
        }
    }
}
