/*
 * Modify command for an AWS Elastic Container Registry feed. It holds a required region and the
 * fields for three ways to authenticate: an access key with a secret key, an OIDC role, and
 * machine credentials flagged by UseMachineCredentials. EcrOidcFeedAuthentication groups the OIDC
 * settings and is built with a role ARN.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;

[MessageContract]
public class ModifyAwsElasticContainerRegistryFeedCommand : ModifyFeedCommand, ICommand<ModifyAwsElasticContainerRegistryFeedCommand, ModifyFeedResponse>,
    ICommand
{
    protected ModifyAwsElasticContainerRegistryFeedCommand()
    {
    }

    public ModifyAwsElasticContainerRegistryFeedCommand(SpaceId? spaceId, FeedId id, string name, FeedType feedType, string region, bool useMachineCredentials)
        : base(spaceId, id, name, feedType)
    {
        Region = region;
        UseMachineCredentials = useMachineCredentials;
    }

    [Required]
    public string Region { get; set; }

    [Optional]
    public string? AccessKey { get; set; }

    [Optional]
    public SensitiveValue? SecretKey { get; set; }

    [Optional]
    public EcrOidcFeedAuthentication? OidcAuthentication { get; set; }

    [Required]
    public bool UseMachineCredentials { get; set; }
}

public class EcrOidcFeedAuthentication
{
    public EcrOidcFeedAuthentication(string roleArn)
    {
        RoleArn = roleArn;
    }
    public string? Audience { get; set; }
    public string? RoleArn { get; set; }
    /// <summary>
    /// Stored as a string, with a default of "3600" when it is not assigned.
    /// </summary>
    public string SessionDuration { get; set; } = "3600";
    /// <summary>
    /// Starts as an empty list, so it is not null unless a caller assigns null.
    /// </summary>
    public IEnumerable<string> SubjectKeys { get; set; } = new List<string>();
}
