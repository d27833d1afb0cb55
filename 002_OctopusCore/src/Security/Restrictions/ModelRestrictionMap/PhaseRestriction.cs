/*
 * Declares lifecycle phases a model with no access restriction.
 */
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PhaseRestriction : IsNotARestrictableModel<Phase>
{
}
