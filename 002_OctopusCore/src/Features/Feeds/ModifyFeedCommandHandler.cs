/*
 * Routes a feed modification to the handler for its concrete feed type. The incoming command is
 * matched against each supported subclass, and the mediator is called with that subclass as the
 * explicit command type, so the call resolves to the handler registered for that type. The
 * response comes back unchanged.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds;

public class ModifyFeedCommandHandler : IHandleCommand<ModifyFeedCommand, ModifyFeedResponse>
{
    readonly IMediator mediator;

    public ModifyFeedCommandHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<ModifyFeedResponse> Handle(ModifyFeedCommand command, CancellationToken cancellationToken)
    {
        // Each supported feed type needs its own case here. A newly added command subclass without
        // a case falls through to the default branch and is rejected.
        switch (command)
        {
            case ModifyDockerFeedCommand c:
                return await mediator.Do<ModifyDockerFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyNugetFeedCommand c:
                return await mediator.Do<ModifyNugetFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyBuiltInFeedCommand c:
                return await mediator.Do<ModifyBuiltInFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyMavenFeedCommand c:
                return await mediator.Do<ModifyMavenFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyNpmFeedCommand c:
                return await mediator.Do<ModifyNpmFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyGitHubFeedCommand c:
                return await mediator.Do<ModifyGitHubFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyHelmFeedCommand c:
                return await mediator.Do<ModifyHelmFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyOciRegistryFeedCommand c:
                return await mediator.Do<ModifyOciRegistryFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyS3FeedCommand c:
                return await mediator.Do<ModifyS3FeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyGcsStorageFeedCommand c:
                return await mediator.Do<ModifyGcsStorageFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyAwsElasticContainerRegistryFeedCommand c:
                return await mediator.Do<ModifyAwsElasticContainerRegistryFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyOctopusProjectFeedCommand c:
                return await mediator.Do<ModifyOctopusProjectFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            case ModifyArtifactoryGenericFeedCommand c:
                return await mediator.Do<ModifyArtifactoryGenericFeedCommand, ModifyFeedResponse>(c, cancellationToken);
            // This branch is reached when the command is the base type itself or any subclass not
            // listed above. It throws a domain error instead of returning a response.
            default:
                throw new DomainException("The provided feed type is unsupported");
        }
    }
}
