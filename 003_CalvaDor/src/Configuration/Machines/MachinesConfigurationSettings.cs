/*
 * Exposes one machines setting, whether SHA1 certificates are allowed, as a configuration set that
 * needs AdministerSystem permission. MachinesConfigurationSettings is both the metadata type and
 * the resource shape, and its attributes supply the display name and description. The provider
 * reads the flag from the store for both the value list and the resource. On update, it loads the
 * stored configuration, changes only that flag and saves the whole configuration back.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Data.Model.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Configuration.Machines
{
    public class MachinesConfigurationSettings
    {
        /// <summary>
        /// The Description attribute and the configuration value both use this text, so they always
        /// match.
        /// </summary>
        public const string AllowSha1CertificatesDescription = "Whether to allow usage of SHA1 certificates when identifying instances of Octopus Tentacle";

        [DisplayName("Allow SHA1 certificates")]
        [Description(AllowSha1CertificatesDescription)]
        [Required]
        public bool AllowSha1Certificates { get; set; }
    }

    public class MachinesConfigurationSettingsProvider : IConfigurationSettingsProvider, IRequiresPermission
    {
        private IMachinesConfigurationStore machinesConfigurationStore;

        public MachinesConfigurationSettingsProvider(IMachinesConfigurationStore machinesConfigurationStore)
        {
            this.machinesConfigurationStore = machinesConfigurationStore;
        }

        public string Id => "machines";

        public string ConfigurationSetName => "Machines";

        public string Description => "Machines configuration settings";

        /// <summary>
        /// Tells callers which type describes this set's fields. GetResource returns an instance of
        /// this type.
        /// </summary>
        public Type MetadataResourceType => typeof(MachinesConfigurationSettings);

        /// <summary>
        /// FromResult is already complete, so the await only unwraps the list. The single value is
        /// marked as needing a restart.
        /// </summary>
        public async ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken)
        {
            return await ValueTask.FromResult(new List<IConfigurationValue>()
            {
                new ConfigurationValue<bool>("Octopus.Machines.AllowSHA1Certificates", machinesConfigurationStore.GetAreSha1CertificatesAllowed(), requiresRestart: true, description: MachinesConfigurationSettings.AllowSha1CertificatesDescription)
            });
        }

        public object GetResource()
        {
            return new MachinesConfigurationSettings()
            {
                AllowSha1Certificates = machinesConfigurationStore.GetAreSha1CertificatesAllowed()
            };
        }

        public async Task ModifyFromResource(object config, CancellationToken cancellationToken)
        {
            // The direct cast throws InvalidCastException if config is any other type.
            var resource = (MachinesConfigurationSettings)config;
            // Loading before saving keeps the other stored fields unchanged. Only
            // AllowSha1Certificates is overwritten on the loaded object.
            var machinesConfig = await machinesConfigurationStore.GetConfigurationAsync(cancellationToken);
            machinesConfig.AllowSha1Certificates = resource.AllowSha1Certificates;
            await machinesConfigurationStore.SetConfiguration(machinesConfig, cancellationToken);
        }

        public Permission RequiredSystemPermission => Permission.AdministerSystem;
    }
}
