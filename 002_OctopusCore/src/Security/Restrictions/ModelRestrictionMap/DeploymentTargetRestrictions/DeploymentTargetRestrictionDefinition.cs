/*
 * Maps viewing, editing, creating and deleting deployment targets in a space to MachineView,
 * MachineEdit, MachineCreate and MachineDelete respectively.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DeploymentTargetRestrictions
{
    public class DeploymentTargetRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentTarget, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentTarget, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions
                    .View(Permission.MachineView)
                    .Edit(Permission.MachineEdit)
                    .Create(Permission.MachineCreate)
                    .Delete(Permission.MachineDelete),
                scoping => scoping
                    .Environments(m => m.EnvironmentIds)
                    .Tenants(m => m.TenantIds));
        }
    }
}
