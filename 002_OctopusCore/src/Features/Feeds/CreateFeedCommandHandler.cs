/*
 * Routes a generic feed-creation command to the handler for its concrete feed type. Each
 * recognised command subtype is sent back through the mediator under its own type, and that
 * handler's CreateFeedResponse is returned unchanged. Any command type not listed is rejected with
 * a DomainException.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds;

public class CreateFeedCommandHandler : IHandleCommand<CreateFeedCommand, CreateFeedResponse>
{
    /// <summary>
    /// Used only to re-dispatch the concrete command; this handler creates nothing itself.
    /// </summary>
    readonly IMediator mediator;

    public CreateFeedCommandHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<CreateFeedResponse> Handle(CreateFeedCommand command, CancellationToken cancellationToken)
    {
        // Arms are tested top to bottom, so a new command type that derives from one listed here
        // must go above its base or it will never be reached. A null command matches no type
        // pattern and falls through to the discard, so it also ends in the DomainException.
        return command switch
        {
            CreateDockerFeedCommand createDockerFeedCommand => await mediator.Do<CreateDockerFeedCommand, CreateFeedResponse>(createDockerFeedCommand,
                cancellationToken),
            CreateNugetFeedCommand createNugetFeed => await mediator.Do<CreateNugetFeedCommand, CreateFeedResponse>(createNugetFeed, cancellationToken),
            CreateBuiltInFeedCommand createBuiltInFeedCommand => await mediator.Do<CreateBuiltInFeedCommand, CreateFeedResponse>(createBuiltInFeedCommand,
                cancellationToken),
            CreateMavenFeedCommand createMavenFeedCommand => await mediator.Do<CreateMavenFeedCommand, CreateFeedResponse>(createMavenFeedCommand,
                cancellationToken),
            CreateNpmFeedCommand createNpmFeedCommand => await mediator.Do<CreateNpmFeedCommand, CreateFeedResponse>(createNpmFeedCommand, cancellationToken),
            CreateGitHubFeedCommand createGitHubFeedCommand => await mediator.Do<CreateGitHubFeedCommand, CreateFeedResponse>(createGitHubFeedCommand,
                cancellationToken),
            CreateHelmFeedCommand createHelmFeedCommand => await mediator.Do<CreateHelmFeedCommand, CreateFeedResponse>(createHelmFeedCommand, cancellationToken),
            CreateOciRegistryFeedCommand createOciRepositoryFeedCommand => await mediator.Do<CreateOciRegistryFeedCommand, CreateFeedResponse>(
                createOciRepositoryFeedCommand, cancellationToken),
            CreateS3FeedCommand createS3FeedCommand => await mediator.Do<CreateS3FeedCommand, CreateFeedResponse>(createS3FeedCommand, cancellationToken),
            CreateGcsStorageFeedCommand createGcsStorageFeedCommand => await mediator.Do<CreateGcsStorageFeedCommand, CreateFeedResponse>(createGcsStorageFeedCommand,
                cancellationToken),
            CreateAwsElasticContainerRegistryFeedCommand createAwsElasticContainerRegistryFeedCommand => await mediator.
                Do<CreateAwsElasticContainerRegistryFeedCommand, CreateFeedResponse>(createAwsElasticContainerRegistryFeedCommand, cancellationToken),
            CreateOctopusProjectFeedCommand createOctopusProjectFeedCommand => await mediator.Do<CreateOctopusProjectFeedCommand, CreateFeedResponse>(
                createOctopusProjectFeedCommand, cancellationToken),
            CreateArtifactoryGenericFeedCommand createArtifactoryGenericFeedCommand => await mediator.Do<CreateArtifactoryGenericFeedCommand, CreateFeedResponse>(
                createArtifactoryGenericFeedCommand, cancellationToken),
            _ => throw new DomainException("The provided feed type is unsupported")
        };
    }
}
