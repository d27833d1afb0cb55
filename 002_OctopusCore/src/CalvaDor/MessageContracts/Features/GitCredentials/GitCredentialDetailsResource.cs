namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// The secret part of a Git credential as the API carries it; <see cref="Type"/> tells the kinds
/// apart.
/// </summary>
public abstract class GitCredentialDetailsResource
{
    public abstract GitCredentialType Type { get; }
}
