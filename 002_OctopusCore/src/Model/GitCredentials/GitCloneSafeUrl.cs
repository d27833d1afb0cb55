// Missing project class: written from its callers (repository restriction matching and the Argo CD git sync status check).
namespace Octopus.Core.Model.GitCredentials;

/// <summary>
/// Turns a repository address into the form used to clone and match it: an absolute address with
/// any user name or password taken out. Gives null when the text is no absolute address.
/// </summary>
public static class GitCloneSafeUrl
{
    public static Uri? FromString(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return null;

        if (string.IsNullOrEmpty(uri.UserInfo))
            return uri;

        var builder = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty };
        return builder.Uri;
    }
}
