/*
 * Controls access to runbook run history records. Principals holding RunbookRunView may read them,
 * while editing, creating and deleting are left to the system alone.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookRunHistoryRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookRunHistory, RunbookRunId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookRunHistory, RunbookRunId> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(
                convention => convention
                    .View(Permission.RunbookRunView)
                    .OnlySystemCanEdit()
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete(),
                scoping => scoping
                    .Environment(m => m.EnvironmentId)
                    .Project(m => m.ProjectId)
                    .Tenant(m => m.TenantId)
            );
    }
}
