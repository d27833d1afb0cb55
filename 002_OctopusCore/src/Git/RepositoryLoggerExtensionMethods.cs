using Octopus.Core.Extensions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Git;
using Serilog;
using System.IO;
using System.Linq;

namespace Octopus.Core.Git;

public static class RepositoryLoggerExtensionMethods
{
    public static ILogger ForRepositoryDirectory(this ILogger logger, DirectoryInfo directoryInfo)
    {
        // Throws if the directory has no parent, such as a filesystem root.
        return logger
            .ForContext("ParentRepositoryName", directoryInfo.Parent.Name)
            .ForContext("RepositoryName", directoryInfo.Name);
    }

    public static ILogger ForRepositoryUri(this ILogger logger, System.Uri repositoryUri)
    {
        return logger
            .ForContext("RepositoryUri", repositoryUri.ObfuscateUriPath());
    }

    public static ILogger ForGitRef(this ILogger logger, GitRef gitRef)
    {
        return logger
            .ForContext("GitRef", gitRef);
    }

    /// <summary>
    /// Keeps the scheme, host and port readable but replaces the path and query with the first 20
    /// bytes of their SHA-256, Base32-encoded, so logs can group by repository without revealing
    /// its path.
    /// </summary>
    public static string ObfuscateUriPath(this System.Uri uri)
    {
        // For file URIs the host part is empty, so the result starts with "/" followed by the
        // hash.
        var host = HostForUri(uri);
        var obfuscatedUri = Base32.Encode(uri.PathAndQuery.ToSha256().Take(20).ToArray());

        return $"{host}/{obfuscatedUri}";
    }

    /// <summary>
    /// This method handles obfuscating uris that may not be existing uris in a standard format (like the repository uri)
    /// </summary>
    public static string ObfuscateUriPath(this string uriString)
    {
        //  for a non-standard uri we do not have anything that is worth keeping public, so just obfuscate the entire thing
        if (!System.Uri.TryCreate(uriString, System.UriKind.Absolute, out var uri))
            return Base32.Encode(uriString.ToSha256().Take(20).ToArray());
        
        return uri.ObfuscateUriPath();
    }

    static string HostForUri(System.Uri uri)
    {
        if (uri.IsFile)
            return string.Empty;
        return uri.AbsoluteUri.Substring(0, uri.AbsoluteUri.Length - uri.PathAndQuery.Length);
    }
}
