namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// Whether a Git credential may be used only with the repository URLs listed.
/// </summary>
public class GitCredentialAllowListSettingsResource
{
    public bool Enabled { get; set; }

    public string[] UrlAllowList { get; set; } = System.Array.Empty<string>();
}
