/*
 * Checks a repository URI against a credential's allow list. Disabled restrictions allow any
 * repository but report no matching patterns.
 */
namespace Octopus.Core.Model.GitCredentials;

public static class GitCredentialRepositoryRestrictionsExtensionMethods
{
    public static RepositoryUrlPattern[] GetMatchingRepositories(this GitCredentialRepositoryRestrictions repositoryRestrictions, Uri uri)
    {
        if (!repositoryRestrictions.Enabled)
        {
            return Array.Empty<RepositoryUrlPattern>();
        }

        // The URI is first normalised through GitCloneSafeUrl; if that returns null, the original
        // URI is matched as given.
        var cloneableUri = GitCloneSafeUrl.FromString(uri.OriginalString) ?? uri;

        return repositoryRestrictions.AllowedRepositories.Where(u => RepositoryUrlMatcher.IsMatch(cloneableUri, u)).ToArray();
    }

    public static bool CanUseForRepository(this GitCredentialRepositoryRestrictions repositoryRestrictions, Uri uri)
    {
        // if there are no allowed repositories, then we can use this for _any_ repository
        if (!repositoryRestrictions.Enabled)
        {
            return true;
        }

        // When enabled, the credential is usable only if at least one allowed pattern matches the
        // URI.
        return repositoryRestrictions.GetMatchingRepositories(uri).Any();
    }
}
