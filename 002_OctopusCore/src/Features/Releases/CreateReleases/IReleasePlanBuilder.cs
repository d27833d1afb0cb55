/*
 * Declares an async builder of a release plan for a project and channel, using a mediator supplied
 * by the caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Releases.CreateReleases;

[SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Global")]
public interface IReleasePlanBuilder
{
    /// <summary>
    /// The result is nullable, as are the pre-release tag, git reference and git commit, so callers
    /// must handle a null plan.
    /// </summary>
    Task<ReleasePlan?> Build(
        SpaceId spaceId,
        IMediator mediator,
        ProjectResource project,
        ChannelResource channel,
        string? versionPreReleaseTag,
        GitUnknownRef? gitReference,
        string? gitCommit,
        CancellationToken cancellationToken);
}
