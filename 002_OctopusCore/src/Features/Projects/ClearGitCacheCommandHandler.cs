/*
 * Handles ClearGitCacheCommand by publishing GitCacheIsCorruptedEvent through the mediator, then
 * returning an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Rules.WhenAGitRepositoryIsCorrupted.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class ClearGitCacheCommandHandler : IHandleCommand<ClearGitCacheCommand, ClearGitCacheResponse>
{
    private readonly IMediator mediator;

    public ClearGitCacheCommandHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<ClearGitCacheResponse> Handle(ClearGitCacheCommand command, CancellationToken cancellationToken)
    {
        // The publish is awaited, so the response is sent only after publishing completes. If
        // publishing throws, the command fails.
        await mediator.Publish(new GitCacheIsCorruptedEvent(), cancellationToken);
        return new();
    }
}
