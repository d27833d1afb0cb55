/*
 * A plain data class for one installation. It holds a string installation id, the account's id,
 * login, avatar URL and type, and whether all repositories are covered.
 */
namespace Octopus.Core.Features.GitHub.MessageContracts;

public class GitHubAppInstallation
{
    /// <summary>
    /// The class has no parameterless constructor and no MessageContract attribute, so values are
    /// fixed at construction except through subclasses. Unlike GitHubAppInstallationResource,
    /// InstallationId is a plain string.
    /// </summary>
    public GitHubAppInstallation(string installationId,
                                 string accountId,
                                 string accountLogin,
                                 string accountAvatarUrl,
                                 string accountType,
                                 bool allRepositories)
    {
        InstallationId = installationId;
        AccountId = accountId;
        AccountLogin = accountLogin;
        AccountAvatarUrl = accountAvatarUrl;
        AccountType = accountType;
        AllRepositories = allRepositories;
    }

    public string InstallationId { get; protected set; }

    public string AccountId { get; protected set; }

    public string AccountLogin { get; protected set; }

    public string AccountAvatarUrl { get; protected set; }

    public string AccountType { get; protected set; }

    public bool AllRepositories { get; protected set; }
}
