/*
 * Worker documents in a space need WorkerView to be seen and WorkerEdit to be edited, created or
 * deleted, with no scoping on either permission. Unlike worker pools, which anyone may view,
 * workers require an explicit view permission.
 */
#nullable enable
using Octopus.Core.Model;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class WorkerRestrictionDefinition : SpaceDocumentRestrictionDefinition<Worker, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Worker, string> restrictionBuilder) =>
        restrictionBuilder
            .AddConventionalRestriction(convention => convention
                    .View(Permission.WorkerView)
                    .Edit(Permission.WorkerEdit)
                    .Create(Permission.WorkerEdit)
                    .Delete(Permission.WorkerEdit),
                scoping => scoping.NotScoped()
            );
}
