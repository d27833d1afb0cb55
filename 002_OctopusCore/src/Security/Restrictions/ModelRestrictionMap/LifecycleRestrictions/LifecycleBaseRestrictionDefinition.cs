/*
 * Gates LifecycleBase documents in a space on the four lifecycle permissions for viewing, editing,
 * creating and deleting, with NotScoped, so no model ids are matched against scoped grants.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.LifecycleRestrictions
{
    public class LifecycleBaseRestrictionDefinition : SpaceDocumentRestrictionDefinition<LifecycleBase, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<LifecycleBase, string> restrictionBuilder)
        {
            // These are the same conventions used for Lifecycle, but without the chained
            // automatic-deployment check.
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
