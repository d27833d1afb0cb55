/*
 * Decides whether a stored git credential may be used for a repository URI. HTTPS enforcement is
 * checked first, then the URL allow-list only when that list is enabled.
 */
using System;
using System.Linq;

namespace Octopus.Core.Model.GitCredentials;

public static class IGitCredentialRepositorySecuritySettingsExtensionMethods
{
    public static bool CanUseForRepository(this IGitCredentialRepositorySecuritySettings storeCredential, Uri uri)
    {
        // With HTTPS enforced, an http URI is refused even if it would match the allow-list.
        if (storeCredential.EnforceHttps && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (!storeCredential.UrlAllowListSettings.Enabled)
        {
            return true;
        }

        // One matching pattern is enough. An enabled setting with an empty list would match
        // nothing and refuse every URI.
        return storeCredential.UrlAllowListSettings.UrlAllowList.Any(u => RepositoryUrlMatcher.IsMatch(uri, new RepositoryUrlPattern(u)));
    }
}
