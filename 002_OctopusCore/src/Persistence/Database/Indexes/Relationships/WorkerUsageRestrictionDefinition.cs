/*
 * Marks WorkerUsage as not restrictable by deriving from IsNotARestrictableModel.
 */
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

class WorkerUsageRestrictionDefinition : IsNotARestrictableModel<WorkerUsage>
{
}
