/*
 * Identifies a Git repository by its URL string. Equality and hashing use the exact URL, while the
 * on-disk directory name and the telemetry identifier are both derived from it.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Util;

namespace Octopus.Core.Git.Repositories;

public class GitRepositoryKey : IGitRepositoryKey
{
    public GitRepositoryKey(string url)
    {
        Url = url;
    }

    private string Url { get; }

    protected bool Equals(GitRepositoryKey other)
    {
        return Url == other.Url;
    }

    public string BuildRepositoryDirectoryPath(string workingDirectory)
    {
        var directoryName = BuildRepositoryDirectoryName();
        return Path.Combine(workingDirectory, directoryName);
    }

    public string CreateTelemetryIdentifier()
    {
        return Url.ObfuscateUriPath() ?? "";
    }

    private string BuildRepositoryDirectoryName()
    {
        var url = new Uri(Url);
        return $"{Base32.Encode($"{url.Host}{(url.IsDefaultPort ? "" : $":{url.Port}")}{url.AbsolutePath}".ToSha256().Take(20).ToArray())}.git";
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((GitRepositoryKey)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Url);
    }

    public static bool operator ==(GitRepositoryKey? left, GitRepositoryKey? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(GitRepositoryKey? left, GitRepositoryKey? right)
    {
        return !Equals(left, right);
    }
}
