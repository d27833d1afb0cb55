using Octopus.Core.Resources.ArchiveLimits;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// The API resource of the archive limits only carries the id of the stored
/// ArchiveLimitConfiguration, which has its own restriction; the resource itself is never stored.
/// </summary>
public class ArchiveLimitConfigurationResourceRestriction : IsNotARestrictableModel<ArchiveLimitConfigurationResource>
{
}
