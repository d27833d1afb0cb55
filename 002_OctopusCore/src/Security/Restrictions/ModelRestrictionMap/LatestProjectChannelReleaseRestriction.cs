using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// LatestProjectChannelRelease is read from the Release.LatestByProjectChannelView view; it is never
/// saved as a document, and the releases it is read from carry their own restriction.
/// </summary>
public class LatestProjectChannelReleaseRestriction : IsNotARestrictableModel<LatestProjectChannelRelease>
{
}
