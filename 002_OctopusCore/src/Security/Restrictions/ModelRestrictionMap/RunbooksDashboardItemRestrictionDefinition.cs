/*
 * Makes runbook dashboard items read-only to users: viewing needs RunbookRunView, and only the
 * system may edit, create or delete them. Checks are scoped by the item's environment, project and
 * tenant ids.
 */
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbooksDashboardItemRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbooksDashboardItem, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbooksDashboardItem, string> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(conventions => conventions.View(Permission.RunbookRunView).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete(),
                scoping => scoping.Environment(m => m.EnvironmentId).Project(m => m.ProjectId).Tenant(m => m.TenantId));
    }
}
