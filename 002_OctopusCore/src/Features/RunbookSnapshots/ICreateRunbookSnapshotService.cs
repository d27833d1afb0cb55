/*
 * Declares async creation of a runbook snapshot from the current runbook and process, the owning
 * project, a name and notes, and the selected packages and git resources.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.RunbookSnapshots;

public interface ICreateRunbookSnapshotService
{
    /// <summary>
    /// publish is passed as a string, not a bool.
    /// </summary>
    Task<RunbookSnapshot> CreateSnapshot(
        RunbookIdentifier currentRunbookId,
        RunbookProcessIdentifier currentRunbookProcess,
        ProjectId projectId,
        string name,
        string notes,
        IReadOnlyList<SelectedPackage> selectedPackages,
        IReadOnlyList<SelectedGitResource> selectedGitResources,
        string publish,
        bool bypassPermissionsForSnapshotCreate,
        CancellationToken cancellationToken);
}
