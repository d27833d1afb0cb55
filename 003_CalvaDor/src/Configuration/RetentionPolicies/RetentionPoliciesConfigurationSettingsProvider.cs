/*
 * Exposes the retention policy schedule as a configuration set that needs RetentionAdminister
 * permission instead of AdministerSystem. The base class is given the retention policies store.
 * This class takes its id, name and description from constants on that store, reports the cron
 * expression as one value that needs a restart, and maps the model's Id and cron expression to the
 * resource and back.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Configuration.RetentionPolicies
{
    class RetentionPoliciesConfigurationSettingsProvider : ConfigurationSettingsProvider<RetentionPoliciesConfiguration,RetentionPoliciesConfigurationResource, IRetentionPoliciesConfigurationStore>, IRequiresPermission
    {
        public RetentionPoliciesConfigurationSettingsProvider(IRetentionPoliciesConfigurationStore configurationDocumentStore) : base(
            configurationDocumentStore)
        {
        }

        public override string Id => RetentionPoliciesConfigurationStore.SingletonId;
        public override string ConfigurationSetName => RetentionPoliciesConfigurationStore.ConfigurationSetName;
        public override string Description => RetentionPoliciesConfigurationStore.ConfigurationSetDescription;

        public Permission RequiredSystemPermission => Permission.RetentionAdminister;

        /// <summary>
        /// Reads the expression from the store each time the values are requested.
        /// </summary>
        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken _)
        {
            return ValueTask.FromResult(new List<IConfigurationValue>()
            {
                new ConfigurationValue<string>("Octopus.RetentionPolicies.CronExpression", ConfigurationDocumentStore.GetRetentionPoliciesCronExpression(), requiresRestart:true,
                    description: "Enter the cron expression to configure when the trigger should execute (Note this expression will run on UTC time). For information about cron expressions, see our docs: [Constructing a cron expression in Octopus.](https://oc.to/CronExpressions)")
            });
            
        }

        /// <summary>
        /// Copies only Id and CronExpression onto a new resource.
        /// </summary>
        protected override RetentionPoliciesConfigurationResource MapToResource(RetentionPoliciesConfiguration model)
        {
            var resource = new RetentionPoliciesConfigurationResource();
            resource.Id = model.Id;
            resource.CronExpression = model.CronExpression;
            return resource;
        }

        /// <summary>
        /// Only the cron expression is taken from the resource, through SetCronExpression, so any
        /// rule in that setter applies. The model's Id stays as it is stored.
        /// </summary>
        protected override void ModifyModel(RetentionPoliciesConfigurationResource resource, RetentionPoliciesConfiguration model)
        {
            model.SetCronExpression(resource.CronExpression);
        }
    }
}
