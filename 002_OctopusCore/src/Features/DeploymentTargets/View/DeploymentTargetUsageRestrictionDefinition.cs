/*
 * Marks DeploymentTargetUsage as not restrictable through its generic base class.
 */
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Features.DeploymentTargets.View;

internal class DeploymentTargetUsageRestrictionDefinition : IsNotARestrictableModel<DeploymentTargetUsage>
{
}
