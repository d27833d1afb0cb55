/*
 * Marks DeploymentStep as a model that carries no restriction of its own.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentStepRestriction : IsNotARestrictableModel<DeploymentStep>
{
}
