/*
 * String codes compared against GitHubAppException.ErrorCode. The client turns NoValidRepositories
 * into a DomainException.
 */
namespace Octopus.Core.Features.GitHub;

public static class GitHubAppErrorCodes
{
    public static readonly string AuthorizationFailed = "AuthorizationFailed";
    public static readonly string NoValidRepositories = "NoValidRepositories";
    public static readonly string InstallationNotFound = "InstallationNotFound";
    public static readonly string InstallationSuspended = "InstallationSuspended";
}
