using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Features.ProjectTriggers;

/// <summary>
/// This interface exists to handle migration of existing project triggers that use the PackageOrStepFeedFilter
/// to filter package publish events. This interface provides a way to migrate theses project triggers
/// so they continue to work after the removal of the PackageOrStepFeedFilter.
/// </summary>
public interface IFeedFilterPolyfill
{
    /// <summary>
    /// Batch form: each trigger comes back with a flag showing whether it was changed, so only
    /// changed triggers need saving.
    /// </summary>
    Task<IEnumerable<(ProjectTrigger trigger, bool wasUpdated)>> TryToPolyfill(IEnumerable<ProjectTrigger> projectTriggers, CancellationToken cancellationToken);
    /// <summary>
    /// Returns true only when the single trigger was updated.
    /// </summary>
    Task<bool> TryToPolyfill(ProjectTrigger projectTrigger, CancellationToken cancellationToken);
}
