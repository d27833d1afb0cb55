/*
 * Leaves viewing, editing and deleting worker discovery requests unrestricted and requires
 * WorkerView only to create one. NotScoped means no project, environment or tenant selector is
 * supplied from the model.
 */
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DeploymentTargetRestrictions
{
    public class WorkerDiscoveryRequestRestrictionDefinition : SpaceDocumentRestrictionDefinition<WorkerDiscoveryRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<WorkerDiscoveryRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions
                    .ViewIsUnrestricted()
                    .EditIsUnrestricted()
                    .Create(Permission.WorkerView)
                    .DeleteIsUnrestricted(),
                scoping => scoping.NotScoped());
        }
    }
}
