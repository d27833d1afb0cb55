// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Text;
using CalvaDor.MessageContracts.Git;
using Octokit;
using GitTag = CalvaDor.MessageContracts.Git.GitTag;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories.GitHub.Caching;
using Octopus.Git.Repositories.References;
using Octopus.Git.Telemetry;

namespace Octopus.Git.Repositories.GitHub;

/// <summary>
/// A repository on GitHub worked through the GitHub API instead of a local clone: references come
/// from the remote's reference list, files are read from trees and blobs (blobs kept in the content
/// cache), and commits are made by writing a tree and a commit and moving the branch.
/// </summary>
public class GitHubGitRepository : IRawGitRepository
{
    readonly IConnection connection;
    readonly GitHubRepositoryIdentity identity;
    readonly IGitRepositoryReferences references;
    readonly GitHubContentCache cache;
    // The connection carries one set of credentials at a time, so calls take turns.
    readonly SemaphoreSlim connectionLock = new(1, 1);

    public GitHubGitRepository(IConnection connection, GitHubRepositoryIdentity identity, IGitRepositoryReferences references, GitHubContentCache cache)
    {
        this.connection = connection;
        this.identity = identity;
        this.references = references;
        this.cache = cache;
    }

    public Uri Uri => identity.Uri;

    public void Dispose()
    {
        references.Dispose();
        connectionLock.Dispose();
    }

    public Task InvalidateReferences(CancellationToken cancellationToken) => references.InvalidateReferences(cancellationToken);

    public async Task<GitRef[]> ListReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.References(credential, cancellationToken)).Select(r => r.Reference).ToArray();

    public async Task<GitBranch[]> ListBranches(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.Branches(credential, cancellationToken)).Select(r => r.Reference).ToArray();

    public async Task<GitBranch?> GetBranch(string branchName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.BranchOrNull(branchName, credential, cancellationToken))?.Reference;

    public async Task<GitTag[]> ListTags(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.Tags(credential, cancellationToken)).Select(r => r.Reference).ToArray();

    public async Task<GitTag?> GetTag(string tagName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.TagOrNull(tagName, credential, cancellationToken))?.Reference;

    public async Task<GitNamedRef?> GetExactNamedRef(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.ExactNamedReferenceOrNull(refName, credential, cancellationToken))?.Reference;

    public async Task<GitNamedRef?> SearchNamedGitRefOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await references.SearchNamedGitRefOrNull(refName, credential, cancellationToken))?.Reference;

    public async Task<GitRepositoryReference> ResolveGitRef(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => await ResolveGitRefOrNull(gitRefName, credential, cancellationToken) ?? throw new GitRefNotFoundException(gitRefName);

    /// <summary>
    /// A commit hash the repository has, then a tag, a branch and an exact named ref; the reference
    /// list is refreshed and the lookup tried once more before giving up.
    /// </summary>
    public async Task<GitRepositoryReference?> ResolveGitRefOrNull(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        async Task<GitRepositoryReference?> Resolve()
        {
            if (GitCommit.LooksLikeACommit(gitRefName))
            {
                var commit = await LookupCommitOrNull(gitRefName, credential, cancellationToken);
                if (commit is not null)
                    return new GitRepositoryReference<GitCommit>(commit, commit);
            }

            return (GitRepositoryReference?)await references.TagOrNull(gitRefName, credential, cancellationToken)
                   ?? (GitRepositoryReference?)await references.BranchOrNull(gitRefName, credential, cancellationToken)
                   ?? await references.ExactNamedReferenceOrNull(gitRefName, credential, cancellationToken);
        }

        using var activity = this.StartGitActivity();
        var result = await Resolve();
        if (result is null)
        {
            await InvalidateReferences(cancellationToken);
            result = await Resolve();
        }

        return result;
    }

    public async Task<(GitRef GitRef, GitCommit GitCommit, IReadOnlyFileSystem FileSystem)> GetCommitReader(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = this.StartGitActivity();
        if (!await references.HasReferences(credential, cancellationToken))
        {
            if (gitRef is not GitBranch branch)
                throw new GitException($"Can not get a commit reader for {gitRef.GetType()} on an uninitialized repository. Only branches are supported.");
            return (branch, null!, new CommitReaders.EmptyReadOnlyFileSystem());
        }

        var resolved = await ResolveGitRefOrNull(gitRef.ToCanonicalName(), credential, cancellationToken) ?? throw new GitRefNotFoundException(gitRef);
        var tree = await WithClient(credential, cancellationToken, client => client.Git.Tree.GetRecursive(identity.Owner, identity.Name, resolved.Target.Value));
        return (resolved.Reference, resolved.Target, new GitHubCommitReader(this, credential, tree));
    }

    public async Task<GitCommit> GetTipOfRef(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        if (gitRef is GitCommit commit)
            return commit;

        await InvalidateReferences(cancellationToken);
        var resolved = await ResolveGitRefOrNull(gitRef.ToCanonicalName(), credential, cancellationToken);
        return resolved?.Target ?? throw new GitRefNotFoundException(gitRef);
    }

    public async Task<GitBranch> CreateBranch(string newBranchName, GitRef baseGitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = this.StartGitActivity();
        await InvalidateReferences(cancellationToken);
        var baseReference = await ResolveGitRefOrNull(baseGitRef.ToCanonicalName(), credential, cancellationToken)
                            ?? throw new GitException($"Unable to resolve gitRef {baseGitRef.ToCanonicalName()} to a known commit");
        var existing = await references.BranchOrNull(newBranchName, credential, cancellationToken);
        if (existing is not null)
            throw new InvalidOperationException($"Can not create branch '{existing.Reference.Value}', it already exists.");

        var branch = new GitBranch(newBranchName);
        await WithClient(credential, cancellationToken, client => client.Git.Reference.Create(identity.Owner, identity.Name, new NewReference(branch.ToCanonicalName(), baseReference.Target.Value)), write: true);
        await InvalidateReferences(cancellationToken);
        return (await references.BranchOrNull(newBranchName, credential, cancellationToken))?.Reference
               ?? throw new GitException($"Unable to find newly created branch {newBranchName}");
    }

    /// <summary>
    /// Each definition with changes becomes a commit on the previous one; the branch is then moved
    /// (or made) to the last. Null when nothing changed.
    /// </summary>
    public async Task<GitCommit?> CommitChangeSets(GitCommit? startingCommit, GitBranch gitBranch, GitCommitDefinition[] commitDefinitions, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = this.StartGitActivity();
        var current = startingCommit;
        foreach (var definition in commitDefinitions.Where(d => d.HasChanges()))
            current = await CommitChangeSet(current, definition, credential, cancellationToken);

        if (current is null || current == startingCommit)
            return null;

        var refName = "heads/" + gitBranch.ToShortName();
        await WithClient(credential, cancellationToken, async client =>
        {
            if (startingCommit is null)
                await client.Git.Reference.Create(identity.Owner, identity.Name, new NewReference(gitBranch.ToCanonicalName(), current.Value));
            else
                // Not forced: the push fails if the branch moved since the starting commit.
                await client.Git.Reference.Update(identity.Owner, identity.Name, refName, new ReferenceUpdate(current.Value, force: false));
            return true;
        }, write: true);

        await InvalidateReferences(cancellationToken);
        return current;
    }

    async Task<GitCommit> CommitChangeSet(GitCommit? parent, GitCommitDefinition definition, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        return await WithClient(credential, cancellationToken, async client =>
        {
            string? baseTree = null;
            if (parent is not null)
                baseTree = (await client.Git.Commit.Get(identity.Owner, identity.Name, parent.Value)).Tree.Sha;

            var modifiedPaths = definition.Modified.Select(m => m.Path).ToHashSet(StringComparer.Ordinal);
            var removedPaths = definition.Removed.Where(r => !modifiedPaths.Contains(r)).ToHashSet(StringComparer.Ordinal);
            NewTree newTree;
            if (baseTree is null || removedPaths.Count == 0)
            {
                // Only additions and changes: they are laid over the parent's tree.
                newTree = new NewTree { BaseTree = baseTree };
            }
            else
            {
                // The API removes nothing from a base tree, so the whole tree is written again
                // without the removed files, keeping every other entry as it was.
                var existing = await client.Git.Tree.GetRecursive(identity.Owner, identity.Name, baseTree);
                if (existing.Truncated)
                    throw new GitException($"The tree of {identity} is too large to change through the GitHub API");
                newTree = new NewTree();
                foreach (var item in existing.Tree.Where(t => t.Type.Value != TreeType.Tree && !removedPaths.Contains(t.Path) && !modifiedPaths.Contains(t.Path)))
                    newTree.Tree.Add(new NewTreeItem { Path = item.Path, Mode = item.Mode, Type = item.Type.Value, Sha = item.Sha });
            }

            foreach (var (path, data) in definition.Modified)
                newTree.Tree.Add(new NewTreeItem { Path = path, Mode = "100644", Type = TreeType.Blob, Content = data });

            var tree = await client.Git.Tree.Create(identity.Owner, identity.Name, newTree);
            var now = DateTimeOffset.UtcNow;
            var commit = new NewCommit(definition.Description, tree.Sha, parent is null ? Array.Empty<string>() : new[] { parent.Value })
            {
                Author = ToCommitter(definition.Author, now),
                Committer = ToCommitter(definition.Committer, now)
            };
            var created = await client.Git.Commit.Create(identity.Owner, identity.Name, commit);
            return new GitCommit(created.Sha);
        }, write: true);
    }

    static Committer ToCommitter(CommitAuthor author, DateTimeOffset when)
        => new(string.IsNullOrWhiteSpace(author.Name) ? CommitAuthor.Octopus.Name : author.Name, author.Email ?? string.Empty, when);

    public async Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var comparison = await WithClient(credential, cancellationToken, client => client.Repository.Commit.Compare(identity.Owner, identity.Name, from.Target.Value, to.Target.Value));
        return comparison.Files.Select(f => f.Filename).ToList();
    }

    public async Task<GitBranch?> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var repository = await WithClient(credential, cancellationToken, client => client.Repository.Get(identity.Owner, identity.Name));
        return string.IsNullOrEmpty(repository.DefaultBranch) ? null : new GitBranch(repository.DefaultBranch).ToCanonicalName().ToGitBranch();
    }

    /// <summary>The commit is the ref's commit or one of its ancestors.</summary>
    public async Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var reference = await ResolveGitRef(gitRef.ToCanonicalName(), credential, cancellationToken);
        if (await LookupCommitOrNull(gitCommit.Value, credential, cancellationToken) is null)
            return false;
        var comparison = await WithClient(credential, cancellationToken, client => client.Repository.Commit.Compare(identity.Owner, identity.Name, gitCommit.Value, reference.Target.Value));
        return comparison.Status is "identical" or "ahead";
    }

    public DirectoryInfo GetClonePath()
        => throw new NotSupportedException($"{identity} is worked through the GitHub API and has no local clone");

    public async Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => await WithClient(credential, cancellationToken, client => client.Repository.Get(identity.Owner, identity.Name));

    // There is no clone to make; being able to reach the repository is what cloning would check.
    public Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => EnsureCanConnectToRemote(credential, cancellationToken);

    async Task<GitCommit?> LookupCommitOrNull(string sha, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        try
        {
            var commit = await WithClient(credential, cancellationToken, client => client.Repository.Commit.Get(identity.Owner, identity.Name, sha));
            return commit.Sha.StartsWith(sha, StringComparison.OrdinalIgnoreCase) ? new GitCommit(commit.Sha) : null;
        }
        catch (Exception ex) when (ex is NotFoundException or ApiValidationException)
        {
            return null;
        }
    }

    internal async Task<byte[]> ReadBlob(string blobSha, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => await cache.GetOrAdd(blobSha, async () =>
        {
            var blob = await WithClient(credential, cancellationToken, client => client.Git.Blob.Get(identity.Owner, identity.Name, blobSha));
            return blob.Encoding.Value == EncodingType.Base64 ? Convert.FromBase64String(blob.Content) : Encoding.UTF8.GetBytes(blob.Content);
        });

    async Task<T> WithClient<T>(IRepositoryGitCredential credential, CancellationToken cancellationToken, Func<IGitHubClient, Task<T>> call, bool write = false)
    {
        var usernameAndPassword = write
            ? await credential.GetWriteCredential(Uri, cancellationToken)
            : await credential.GetReadCredential(Uri, cancellationToken);

        await connectionLock.WaitAsync(cancellationToken);
        try
        {
            connection.Credentials = usernameAndPassword?.ToGitHubCredentials() ?? Octokit.Credentials.Anonymous;
            return await call(new GitHubClient(connection));
        }
        finally
        {
            connectionLock.Release();
        }
    }

    /// <summary>The files of one commit, from its recursive tree.</summary>
    sealed class GitHubCommitReader : IReadOnlyFileSystem
    {
        readonly GitHubGitRepository repository;
        readonly IRepositoryGitCredential credential;
        readonly Dictionary<string, TreeItem> blobs;
        readonly string[] submodules;

        public GitHubCommitReader(GitHubGitRepository repository, IRepositoryGitCredential credential, TreeResponse tree)
        {
            if (tree.Truncated)
                throw new GitException($"The tree of {repository.identity} is too large to read through the GitHub API");
            this.repository = repository;
            this.credential = credential;
            blobs = tree.Tree.Where(t => t.Type.Value == TreeType.Blob).ToDictionary(t => t.Path, StringComparer.Ordinal);
            submodules = tree.Tree.Where(t => t.Type.Value == TreeType.Commit).Select(t => t.Path).ToArray();
        }

        public Task<bool> FileExists(string name, CancellationToken cancellationToken) => Task.FromResult(blobs.ContainsKey(Normalise(name)));

        public async Task<string> GetFileText(string name, CancellationToken cancellationToken)
            => Encoding.UTF8.GetString(await Read(name, cancellationToken));

        public async Task<Stream> GetFileStream(string name, CancellationToken cancellationToken)
            => new MemoryStream(await Read(name, cancellationToken), writable: false);

        public async Task<TextFile[]> GetFilesTextForPath(string path, CancellationToken cancellationToken)
        {
            var folder = Normalise(path);
            var prefix = folder.Length == 0 ? string.Empty : folder + "/";
            var files = new List<TextFile>();
            foreach (var item in blobs.Values.Where(b => b.Path.StartsWith(prefix, StringComparison.Ordinal) && !b.Path.Substring(prefix.Length).Contains('/')).OrderBy(b => b.Path, StringComparer.Ordinal))
                files.Add(new TextFile(item.Path.Substring(prefix.Length), Encoding.UTF8.GetString(await repository.ReadBlob(item.Sha, credential, cancellationToken))));
            return files.ToArray();
        }

        public Task<ListFilePathsResult> ListAllFilePaths(CancellationToken cancellationToken)
            => Task.FromResult(new ListFilePathsResult(blobs.Keys.ToArray(), submodules));

        async Task<byte[]> Read(string name, CancellationToken cancellationToken)
        {
            if (!blobs.TryGetValue(Normalise(name), out var item))
                throw new FileNotFoundException($"Could not find file '{name}'", name);
            return await repository.ReadBlob(item.Sha, credential, cancellationToken);
        }

        static string Normalise(string path) => path.Replace('\\', '/').Trim('/');
    }
}
