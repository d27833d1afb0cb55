/*
 * Exposes event retention as a configuration set that needs AdministerSystem permission. The base
 * class is given the event retention store. This class takes its id, name and description from
 * constants on that store, reports the retention days as one value that needs a restart, and maps
 * between the stored model and the API resource in both directions.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Resources;
using Octopus.Core.Resources.EventRetention;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Configuration.EventRetention
{
    class EventRetentionConfigurationSettingsProvider : ConfigurationSettingsProvider<EventRetentionConfiguration,EventRetentionConfigurationResource, IEventRetentionConfigurationStore>, IRequiresPermission
    {
        public EventRetentionConfigurationSettingsProvider(IEventRetentionConfigurationStore configurationDocumentStore) : base(
            configurationDocumentStore)
        {
        }

        public override string Id => EventRetentionConfigurationStore.SingletonId;
        public override string ConfigurationSetName => EventRetentionConfigurationStore.ConfigurationSetName;
        public override string Description => EventRetentionConfigurationStore.ConfigurationSetDescription;

        public Permission RequiredSystemPermission => Permission.AdministerSystem;

        /// <summary>
        /// Reads the days from the store each time the values are requested, so the list always
        /// reflects the current stored setting.
        /// </summary>
        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken _)
        {
            return ValueTask.FromResult(new List<IConfigurationValue>()
            {
                new ConfigurationValue<int>("Octopus.EventRetention.EventRetentionDays", ConfigurationDocumentStore.GetEventRetentionDays(),
                    true, "Any events outside this retention range will be moved to long-term storage."),
            });
        }

        /// <summary>
        /// Copies only Id and the retention days onto a new resource.
        /// </summary>
        protected override EventRetentionConfigurationResource MapToResource(EventRetentionConfiguration model)
        {
            return new EventRetentionConfigurationResource()
            {
                Id = model.Id,
                EventRetentionDays = model.EventRetentionDays,
            };
        }

        /// <summary>
        /// The update goes through SetEventRetentionDays instead of assigning the value directly,
        /// so any rule in that setter also applies to changes made through the API.
        /// </summary>
        protected override void ModifyModel(EventRetentionConfigurationResource resource, EventRetentionConfiguration model)
        {
            model.SetEventRetentionDays(resource.EventRetentionDays);
        }
    }
}
