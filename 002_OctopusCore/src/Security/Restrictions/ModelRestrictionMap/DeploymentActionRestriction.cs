/*
 * Marks deployment actions as a model with no restriction rules.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentActionRestriction : IsNotARestrictableModel<DeploymentAction>
{
}
