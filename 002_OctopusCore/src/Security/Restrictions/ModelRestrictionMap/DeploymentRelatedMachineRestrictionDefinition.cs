/*
 * Registers DeploymentRelatedMachine, keyed by int, as a related-document restriction with no
 * extra configuration.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentRelatedMachineRestrictionDefinition : RelatedDocumentRestrictionDefinition<DeploymentRelatedMachine, int>
{
}
