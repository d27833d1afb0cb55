/*
 * Applies the lifecycle view, edit, create and delete permissions to Lifecycle documents without
 * scoping. It then chains ProjectsWithAutoDeployRuleMustBeDeployableRestriction through And, so
 * creating or updating a lifecycle also needs DeploymentCreate for every environment it deploys to
 * automatically.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.LifecycleRestrictions
{
    public class LifecycleRestrictionDefinition : SpaceDocumentRestrictionDefinition<Model.Lifecycles.Lifecycle, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Model.Lifecycles.Lifecycle, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention
                        .View(Resources.Permission.LifecycleView)
                        .Edit(Resources.Permission.LifecycleEdit)
                        .Create(Resources.Permission.LifecycleCreate)
                        .Delete(Resources.Permission.LifecycleDelete),
                    scoping => scoping.NotScoped())
                .And()
                .AddCustomRestriction<ProjectsWithAutoDeployRuleMustBeDeployableRestriction>();
        }
    }
}
