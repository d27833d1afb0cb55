using Mutex = Octopus.Core.Model.Clustering.Mutex;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// Mutex only lends its map to Nevermore's delete statements; it is never saved as a document.
/// </summary>
public class MutexRestriction : IsNotARestrictableModel<Mutex>
{
}
