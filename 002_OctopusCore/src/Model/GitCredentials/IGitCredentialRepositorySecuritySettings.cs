/*
 * Security settings for Git credential repositories: a URL allow list and whether HTTPS is
 * required.
 */
namespace Octopus.Core.Model.GitCredentials;

public interface IGitCredentialRepositorySecuritySettings
{
    GitCredentialAllowListSettings UrlAllowListSettings { get; }
    bool EnforceHttps { get; }
}
