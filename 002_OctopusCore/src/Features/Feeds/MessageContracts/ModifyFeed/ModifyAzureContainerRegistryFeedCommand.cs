/*
 * Modify command for an Azure Container Registry feed. It reuses every Docker feed field from
 * ModifyDockerFeedCommand and adds optional OIDC authentication. Its constructor only forwards its
 * arguments to the Docker constructor.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyAzureContainerRegistryFeedCommand : ModifyDockerFeedCommand, ICommand<ModifyAzureContainerRegistryFeedCommand, CreateFeedResponse>, ICommand
{
    /// <summary>
    /// Points Newtonsoft.Json at the protected parameterless constructor for deserialization,
    /// leaving the properties to be filled from the JSON.
    /// </summary>
    [JsonConstructor]
    protected ModifyAzureContainerRegistryFeedCommand()
    {
    }

    public ModifyAzureContainerRegistryFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType,
        int downloadAttempts, int downloadRetryBackoffSeconds, string feedUri)
        : base(spaceId, id, name, feedType, downloadAttempts, downloadRetryBackoffSeconds, feedUri)
    {
    }

    [Optional]
    public AcrOidcFeedAuthentication? OidcAuthentication { get; set; }
}
