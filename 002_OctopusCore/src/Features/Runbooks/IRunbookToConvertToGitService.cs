/*
 * Declares two async operations that both return RunbookConversionResult: one lists a project's
 * runbooks to convert to git, and the other converts them.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks;

public interface IRunbookToConvertToGitService
{
    Task<RunbookConversionResult> GetRunbooksToConvert(Project project, CancellationToken cancellationToken);

    /// <summary>
    /// commitMessage and branch are nullable, and createBranch is a separate flag.
    /// </summary>
    Task<RunbookConversionResult> ConvertRunbooks(
        SpaceId spaceId,
        ProjectId projectId,
        bool createBranch,
        string? commitMessage,
        GitRef? branch,
        CancellationToken cancellationToken);
}
