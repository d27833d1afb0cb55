/*
 * Declares an async service that starts runs of a git-stored runbook for a project and returns the
 * resulting RunbookRun list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Runbooks;

public interface IRunGitRunbookService
{
    /// <summary>
    /// Notes, packages and git resources are given once per call, alongside the whole runs array.
    /// </summary>
    Task<IReadOnlyList<RunbookRun>> RunGitRunbooks(
        RunbookGitId runbookId,
        Project project,
        RunGitRunbookRun[] runs,
        string notes,
        IReadOnlyList<SelectedPackage> selectedPackages,
        IReadOnlyList<SelectedGitResource> selectedGitResources,
        CancellationToken cancellationToken);
}
