using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A Git repository an action depends on. Credentials travel as references (a Git credential or a
/// GitHub App connection) and are loaded where they are used.
/// </summary>
public record GitDependencyDto(
    string Name,
    string RepositoryUri,
    string[] FilePathFilters,
    string? StepPackageInputsReferenceId,
    GitCredentialId? GitCredentialId,
    GitHubAppConnectionId? GitHubConnectionId,
    ExecutionGitCredentialType GitCredentialType);
