/*
 * Carries one GitHub App connection: its installation, known and unknown repositories, a status
 * string and a user-facing message.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public record GetGitHubAppConnectionByIdResult(GitHubAppConnectionId Id, GitHubAppInstallation Installation, IReadOnlyList<GitHubRepositoryResponse> Repositories, IReadOnlyList<GitHubUnknownRepositoryResponse> UnknownRepositories, string Status, string UserMessage);
