/*
 * Handles the command to modify an AWS Elastic Container Registry feed. The command is mapped onto
 * a new AwsElasticContainerRegistryFeedResource, handed to FeedUpdateHelper.UpdateFeed, and the
 * result is returned inside a ModifyFeedResponse. Mapping copies the access keys, region and
 * machine-credential flag directly, and adds OIDC settings only when the command supplies them.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyAwsElasticContainerRegistryFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyAwsElasticContainerRegistryFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyAwsElasticContainerRegistryFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyAwsElasticContainerRegistryFeedCommand command)
    {
        var resource = new Resources.AwsElasticContainerRegistryFeedResource
        {
            Id = command.Id.Value,
            UseMachineCredentials = command.UseMachineCredentials,
            Name = command.Name,
            Region = command.Region,
            Slug = command.Slug,
            SpaceId = command.SpaceId,
            AccessKey = command.AccessKey,
            SecretKey = command.SecretKey,
        };

        // Without OIDC settings on the command, the resource's OidcAuthentication keeps its
        // initial value. When they are present, RoleArn goes through the constructor, and session
        // duration, audience and subject keys are copied onto the new object.
        if (command.OidcAuthentication != null)
        {
            resource.OidcAuthentication = new EcrOidcFeedAuthentication(command.OidcAuthentication.RoleArn)
            {
                SessionDuration = command.OidcAuthentication.SessionDuration,
                Audience = command.OidcAuthentication.Audience,
                SubjectKeys = command.OidcAuthentication.SubjectKeys
            };
        }

        return resource;
    }
}
