/*
 * Wraps another custom field deletion veto check. After the inner check passes, it refuses
 * deletion if any of the field's values are in use. Otherwise it strips those values from the
 * included tenant tags of every dashboard configuration before deletion goes ahead.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CustomFields;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.Dashboards;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class CustomFieldDeletionVetoCheckDecorator :
        IDocumentDeletionVetoCheck<CustomField, CustomFieldId>
    {
        public CustomFieldDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<CustomField, CustomFieldId> vetoCheck,
            IDocumentStore<DashboardConfiguration, string> dashboardConfigurationDocumentStore,
            ICustomFieldValueUsageService customFieldValueUsageService)
        {
            this.vetoCheck = vetoCheck;
            this.dashboardConfigurationDocumentStore = dashboardConfigurationDocumentStore;
            this.customFieldValueUsageService = customFieldValueUsageService;
        }

        public async ValueTask EnsureCanBeDeleted(CustomField model, CancellationToken cancellationToken)
        {
            // The inner check runs first; if it or the usage assertion throws, the dashboard
            // cleanup below never runs, so a vetoed deletion leaves dashboards unchanged.
            await vetoCheck.EnsureCanBeDeleted(model, cancellationToken);

            // Usage is looked up by each value's canonical id, the same key that dashboards store
            // in their included tenant tags.
            var customFieldValueIds = model.Values.Select(cf => cf.CanonicalId.Value);
            var usages = await customFieldValueUsageService.FindUsagesForCustomFieldValues(customFieldValueIds, cancellationToken);
            CustomFieldValueUsageValidator.AssertCustomFieldsAreNotInUse(usages);

            await RemoveTagsFromDashboardConfiguration(model, cancellationToken);
        }

        async Task RemoveTagsFromDashboardConfiguration(CustomField model, CancellationToken cancellationToken)
        {
            // Runs one query per value, so a dashboard holding two of the field's values is loaded
            // and updated once for each of them.
            foreach(var fieldValueId in model.Values.Select(cf => cf.CanonicalId.Value))
            {
                var dashboardConfigurations = await dashboardConfigurationDocumentStore.Query()
                    .Where(c => c.IncludedTenantTags.Contains(fieldValueId))
                    .ToListAsync(cancellationToken);

                foreach(var dashboardConfiguration in dashboardConfigurations)
                {
                    // Removes the id in memory, then saves the change through the store.
                    dashboardConfiguration.IncludedTenantTags.Remove(fieldValueId);
                    await dashboardConfigurationDocumentStore.Update(dashboardConfiguration, cancellationToken);
                }
            }
        }

        readonly IDocumentDeletionVetoCheck<CustomField, CustomFieldId> vetoCheck;
        readonly IDocumentStore<DashboardConfiguration, string> dashboardConfigurationDocumentStore;
        readonly ICustomFieldValueUsageService customFieldValueUsageService;
    }
}
