/*
 * Identifies a Git resource by repository address, commit, glob paths and optional credentials,
 * and derives a version for the base identity from the commit and glob paths. The constructor
 * computes that version, and DeepClone goes back through the constructor so the version is
 * rebuilt. Equality and hashing treat the glob paths as one joined string.
 */
using System.Linq;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public partial record ExecutionsGitResourceIdentity : ExecutionsDependencyIdentity, IDeepCloneable<ExecutionsGitResourceIdentity>
{
    // The repository address is the identity's id; the version comes from the commit and the glob paths.
    public ExecutionsGitResourceIdentity(string repositoryUri, GitCommit commit, string[] globPaths, ExecutionsGitRepositoryAccessCredential? credentials)
        : base(repositoryUri, GenerateVersion(commit, globPaths))
    {
        RepositoryUri = repositoryUri;
        Commit = commit;
        GlobPaths = globPaths;
        Credentials = credentials;
    }

    public string RepositoryUri { get; init; }

    public GitCommit Commit { get; init; }

    public string[] GlobPaths { get; init; }

    public ExecutionsGitRepositoryAccessCredential? Credentials { get; init; }

    public override ExecutionsGitResourceIdentity DeepClone()
    {
        // Copies the glob array so the clone does not share it with the original, and reuses the
        // commit and credentials.
        return new(RepositoryUri, Commit, GlobPaths.ToArray(), Credentials);
    }

    // Generates an incomplete semver as we only need this to be incremental per cache entry.  This isn't really suitable as a true semver.
    static IVersion GenerateVersion(GitCommit commit, string[] globPaths)
    {
        // Ranges need a commit value of at least 15 characters and a glob hash of at least 7
        // characters, or ArgumentOutOfRangeException is thrown.
        var commitHash = commit.Value[..15];
        var globPathsHash = GetGlobPathsHash(globPaths)[..7];
        // For example, a commit starting 1a2b3c4d5e6f7a8 with a glob hash starting 9f8e7d6 gives
        // 0.0.0.0.1a2b3c4d5e6f7a8-9f8e7d6.
        var versionString = $"0.0.0.0.{commitHash}-{globPathsHash}";

        return new OctopusVersionParser().Parse(versionString);
    }

    static string GetGlobPathsHash(string[] globPaths)
    {
        return HashCalculator.Hash(string.Join(string.Empty, globPaths));
    }

    public string GetGlobPathsHash() => GetGlobPathsHash(GlobPaths);

    public string GetIdHash() => HashCalculator.Hash(Id);

    public override string ToString() => $"{Id}, Commit: {Commit.Value}, with {GlobPaths.Length} glob paths/files";

    /// <summary>
    /// Glob paths are compared as one joined string, so their order matters, and Credentials
    /// compares by record value equality.
    /// </summary>
    public virtual bool Equals(ExecutionsGitResourceIdentity? other) =>
        other != null &&
        RepositoryUri == other.RepositoryUri &&
        Commit == other.Commit &&
        string.Join(string.Empty, GlobPaths) == string.Join(string.Empty, other.GlobPaths) &&
        Credentials == other.Credentials;

    /// <summary>
    /// Combines the base hash and each field with multiply-by-397 and xor, and null credentials add
    /// zero.
    /// </summary>
    public override int GetHashCode() =>
        (((base.GetHashCode() * 397 ^ RepositoryUri.GetHashCode()) * 397 ^ Commit.GetHashCode()) * 397 ^ string.Join(string.Empty, GlobPaths).GetHashCode()) * 397 ^ (Credentials?.GetHashCode() ?? 0);
}
