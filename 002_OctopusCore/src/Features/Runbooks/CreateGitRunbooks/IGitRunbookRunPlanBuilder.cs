/*
 * Declares an async builder of a run plan for a runbook stored in git, taking project and runbook
 * resources and a git reference.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.CreateGitRunbooks;

[SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Global")]
public interface IGitRunbookRunPlanBuilder
{
    /// <summary>
    /// Unlike IReleasePlanBuilder.Build, this requires a git reference, but the returned plan can
    /// still be null.
    /// </summary>
    Task<GitRunbookRunPlan?> Build(
        SpaceId spaceId,
        IMediator mediator,
        ProjectResource project,
        RunbookResource runbook,
        GitUnknownRef gitReference,
        CancellationToken cancellationToken);
}
