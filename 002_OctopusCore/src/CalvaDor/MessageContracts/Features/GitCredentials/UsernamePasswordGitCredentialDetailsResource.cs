namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// A Git credential made of a username and a password; the password is a sensitive value, never
/// shown.
/// </summary>
public class UsernamePasswordGitCredentialDetailsResource : GitCredentialDetailsResource
{
    public override GitCredentialType Type => GitCredentialType.UsernamePassword;

    public string Username { get; set; } = default!;

    public SensitiveValue Password { get; set; } = default!;
}
