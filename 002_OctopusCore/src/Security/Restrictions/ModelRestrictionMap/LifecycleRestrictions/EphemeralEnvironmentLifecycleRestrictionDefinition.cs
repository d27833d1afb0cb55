/*
 * Gates ephemeral environment lifecycles in a space on LifecycleView, LifecycleEdit,
 * LifecycleCreate and LifecycleDelete. NotScoped means the model supplies no project, environment
 * or tenant ids to match against.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.LifecycleRestrictions
{
    public class EphemeralEnvironmentLifecycleRestrictionDefinition : SpaceDocumentRestrictionDefinition<EphemeralEnvironmentLifecycle, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<EphemeralEnvironmentLifecycle, string> restrictionBuilder)
        {
            // Unlike LifecycleRestrictionDefinition, no automatic-deployment check is chained
            // after these conventions.
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention
                        .View(Resources.Permission.LifecycleView)
                        .Edit(Resources.Permission.LifecycleEdit)
                        .Create(Resources.Permission.LifecycleCreate)
                        .Delete(Resources.Permission.LifecycleDelete),
                    scoping => scoping.NotScoped());
        }
    }
}
