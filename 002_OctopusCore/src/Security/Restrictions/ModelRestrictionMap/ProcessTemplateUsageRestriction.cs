/*
 * Declares process template usages a model with no access restriction.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplateUsageRestriction : IsNotARestrictableModel<ProcessTemplateUsage>
{
}
