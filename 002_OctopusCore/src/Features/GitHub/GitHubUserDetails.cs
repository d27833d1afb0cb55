namespace Octopus.Core.Features.GitHub;

// Helper class so we can pass just the fields we want
public record GitHubUserDetails(string Login, string Name, string PrimaryEmail, string AvatarUrl);
