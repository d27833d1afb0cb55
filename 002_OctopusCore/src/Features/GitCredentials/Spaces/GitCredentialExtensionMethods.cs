/*
 * Turns stored Git credential models into API resources. Space credentials get their space, their
 * last-modified details from metadata, and Self and Usage links built from the space's Git
 * credential routes. Platform Hub credentials get only ID, name, details, restrictions and
 * description. Both share MapDetails, which maps username-and-password details and throws
 * NotSupportedException for any other details type.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces;

public static class GitCredentialExtensionMethods
{
    public static GitCredentialResource ToGitCredentialResource(this SpaceGitCredential source)
    {
        // The route set comes from the credential's own space, so both links are resolved under
        // that space.
        var route = Route.Api.ForSpace(source.SpaceId).GitCredentials;
        var metadata = source.GetMetadata();
        return new GitCredentialResource
        {
            Id = source.Id.ToGitCredentialId(),
            SpaceId = source.SpaceId,
            Name = source.Name,
            Description = source.Description,
            Details = MapDetails(source.Details),
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            RepositoryRestrictions = new GitCredentialRepositoryRestrictionsResource
            {
                Enabled = source.RepositoryRestrictions.Enabled,
                AllowedRepositories = source.RepositoryRestrictions.AllowedRepositories
                    .Select(u => u.Value)
                    .ToArray()
            },
            Links = LinkCollection
                .Self(UrlTemplate.Resolve(route.Get, new { gitCredentialId = source.Id }))
                .Add("Usage", UrlTemplate.Resolve(route.Usage, new { gitCredentialId = source.Id }))
        };
    }
    
    public static PlatformHubGitCredentialResource ToPlatformHubGitCredentialResource(this PlatformHubGitCredential source)
        => new(source.Id.ToGitCredentialId(), source.Name, MapDetails(source.Details), new GitCredentialRepositoryRestrictionsResource
            {
                Enabled = source.RepositoryRestrictions.Enabled,
                AllowedRepositories = source.RepositoryRestrictions.AllowedRepositories
                    .Select(u => u.Value)
                    .ToArray()
            })
        {
            Description = source.Description
        };

    /// <summary>
    /// Only UsernamePasswordGitCredentialDetails is matched. Its password value is passed through
    /// SensitiveValue.ForOutbound rather than placed on the resource directly, and every other
    /// details type throws.
    /// </summary>
    static GitCredentialDetailsResource MapDetails(GitCredentialDetails details)
        => details switch
        {
            UsernamePasswordGitCredentialDetails d => new UsernamePasswordGitCredentialDetailsResource()
            {
                Username = d.Username,
                Password = CalvaDor.MessageContracts.SensitiveValue.ForOutbound(d.Password.Value)
            },
            _ => throw new NotSupportedException($"Can not map {details.GetType()} to {nameof(GitCredentialResource)}.{nameof(GitCredentialResource.Details)}. No mapping is defined.")
        };
}
