using Octopus.Core.Resources.EventRetention;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// The API resource of the event retention settings only carries the id of the stored
/// EventRetentionConfiguration, which has its own restriction; the resource itself is never stored.
/// </summary>
public class EventRetentionConfigurationResourceRestriction : IsNotARestrictableModel<EventRetentionConfigurationResource>
{
}
