using System;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// A Git credential of a space as the API returns it: its name, description and details, which
/// repositories it may be used with, and who changed it last.
/// </summary>
public class GitCredentialResource : Resource<GitCredentialId>
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public GitCredentialDetailsResource Details { get; set; } = default!;

    public GitCredentialRepositoryRestrictionsResource? RepositoryRestrictions { get; set; }

    public GitCredentialAllowListSettingsResource? UrlAllowListSettings { get; set; }

    public bool EnforceHttps { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
