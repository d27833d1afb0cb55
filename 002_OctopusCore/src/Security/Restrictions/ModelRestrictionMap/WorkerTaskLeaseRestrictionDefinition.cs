/*
 * Worker task leases can be viewed by principals holding WorkerView, unscoped. The OnlySystemCan
 * rules leave edit, create and delete to the system, so no user permission grants them.
 */
#nullable enable
using Octopus.Core.Model;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class WorkerTaskLeaseRestrictionDefinition : SpaceDocumentRestrictionDefinition<WorkerTaskLease, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<WorkerTaskLease, string> restrictionBuilder) =>
        restrictionBuilder
            .AddConventionalRestriction(
                convention => convention
                    .View(Permission.WorkerView)
                    .OnlySystemCanEdit()
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete(),
                scoping => scoping.NotScoped()
            );
}
