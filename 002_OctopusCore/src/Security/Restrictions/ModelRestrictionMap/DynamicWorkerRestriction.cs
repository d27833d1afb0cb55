/*
 * Marks DynamicWorker as not restrictable, using a bodiless class declaration.
 */
using Octopus.Core.Model.Machines.Workers;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DynamicWorkerRestriction : IsNotARestrictableModel<DynamicWorker>;
