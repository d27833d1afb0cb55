using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Octopus.Core.Model.GitCredentials;
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Packages
{
    /// <summary>
    /// The files of a Git repository at one commit, picked by glob paths, read with the given
    /// credentials; it is acquired and cached like a package. Id and Version are built from the
    /// other members (the DTO mapping rebuilds the identity from them alone): the Id names the
    /// repository and the glob paths, and the Version is the commit, so one set of files at two
    /// commits shares an Id. Two identities are equal when every member is, the glob paths compared
    /// item by item, so an identity works as a dictionary key.
    /// </summary>
    public record GitResourceIdentity : DependencyIdentity, IDeepCloneable<GitResourceIdentity>
    {
        public GitResourceIdentity(string repositoryUri, GitCommit commit, string[] globPaths, GitRepositoryAccessCredential credentials)
            : base(BuildId(repositoryUri, globPaths), VersionFactory.CreateDockerTag(commit.Value))
        {
            RepositoryUri = repositoryUri;
            Commit = commit;
            GlobPaths = globPaths;
            Credentials = credentials;
        }

        public string RepositoryUri { get; }
        public GitCommit Commit { get; }
        public string[] GlobPaths { get; }
        public GitRepositoryAccessCredential Credentials { get; }

        /// <summary>
        /// "git-" and the first 16 hex digits of a SHA-256 over the repository URI and the glob
        /// paths, one per line: short, stable between runs, and usable wherever a package id is.
        /// </summary>
        static string BuildId(string repositoryUri, string[] globPaths)
        {
            var text = string.Join("\n", new[] { repositoryUri }.Concat(globPaths ?? Array.Empty<string>()));
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return "git-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }

        public virtual bool Equals(GitResourceIdentity other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return base.Equals(other)
                   && RepositoryUri == other.RepositoryUri
                   && Equals(Commit, other.Commit)
                   && (GlobPaths ?? Array.Empty<string>()).SequenceEqual(other.GlobPaths ?? Array.Empty<string>())
                   && Equals(Credentials, other.Credentials);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(base.GetHashCode());
            hash.Add(RepositoryUri);
            hash.Add(Commit);
            foreach (var path in GlobPaths ?? Array.Empty<string>())
                hash.Add(path);
            hash.Add(Credentials);
            return hash.ToHashCode();
        }

        /// <summary>
        /// The identity does not change after it is built, so the clone is the identity itself.
        /// </summary>
        public override GitResourceIdentity DeepClone() => this;

        public override string ToString() => $"{RepositoryUri} ({string.Join(", ", GlobPaths ?? Array.Empty<string>())}) at {Commit.Value}";
    }
}
