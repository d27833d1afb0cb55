/*
 * Converts a Git credential type from the shared contracts into the execution-contract enum,
 * keeping the same five members by name.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class ExecutionGitCredentialTypeMapper
{
    public static ExecutionGitCredentialType Map(GitCredentialType gitCredentialType) =>
        gitCredentialType switch
        {
            GitCredentialType.Unknown => ExecutionGitCredentialType.Unknown,
            GitCredentialType.UsernamePassword => ExecutionGitCredentialType.UsernamePassword,
            GitCredentialType.Anonymous => ExecutionGitCredentialType.Anonymous,
            GitCredentialType.SSH => ExecutionGitCredentialType.SSH,
            GitCredentialType.AuthenticationToken => ExecutionGitCredentialType.AuthenticationToken,
            _ => throw new InvalidOperationException($"Unable to map {gitCredentialType} to ExecutionGitCredentialType")
        };
}
