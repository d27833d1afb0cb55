namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// Whether a Git credential may be used only with the repositories listed.
/// </summary>
public class GitCredentialRepositoryRestrictionsResource
{
    public bool Enabled { get; set; }

    public string[] AllowedRepositories { get; set; } = System.Array.Empty<string>();
}
