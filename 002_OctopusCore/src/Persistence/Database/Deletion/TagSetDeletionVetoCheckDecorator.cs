/*
 * Vetoes deleting a tag set whose tags fail the usage assertion, and otherwise strips its tag ids
 * from every dashboard configuration that lists them. The wrapped check runs first, then the usage
 * assertion. Dashboards are changed only after both pass, so a rejected deletion leaves them
 * untouched.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.TagSets;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class TagSetDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<TagSet, string>
    {
        readonly IDocumentDeletionVetoCheck<TagSet, string> vetoCheck;
        readonly IQueryExecutorProvider queryExecutorProvider;
        readonly ITagUsageService tagUsageService;

        public TagSetDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<TagSet, string> vetoCheck, IQueryExecutorProvider queryExecutorProvider, ITagUsageService tagUsageService)
        {
            this.vetoCheck = vetoCheck;
            this.queryExecutorProvider = queryExecutorProvider;
            this.tagUsageService = tagUsageService;
        }

        public async ValueTask EnsureCanBeDeleted(TagSet model, CancellationToken cancellationToken)
        {
            await vetoCheck.EnsureCanBeDeleted(model, cancellationToken);
            // Usages found for the set's tags go to TagUsageValidator. If its assertion throws,
            // the dashboard edits below never happen.
            TagUsageValidator.AssertTagsAreNotInUse(await tagUsageService.FindUsagesForTags(model, cancellationToken));
            await RemoveTagsFromDashboardConfiguration(model, cancellationToken);
        }
        
        async Task RemoveTagsFromDashboardConfiguration(TagSet model, CancellationToken cancellationToken)
        {
            var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
            // This runs one query per tag. A configuration listing three tags of the set is loaded
            // and updated three times, losing one id each time.
            foreach (var tag in model.Tags)
            {
                var dashboardConfigurations = await queryExecutor
                    .Query<DashboardConfiguration>()
                    .Where(c => c.IncludedTenantTags.Contains(tag.Id))
                    .ToListAsync(cancellationToken);

                foreach (var dashboardConfiguration in dashboardConfigurations)
                {
                    dashboardConfiguration.IncludedTenantTags.Remove(tag.Id);
                    // Each changed configuration is written back through the executor obtained
                    // above.
                    queryExecutor.Update(dashboardConfiguration);
                }
            }
        }
    }
}
