// GitResourcePackageCreator, which no part held: written from its callers (TasksModule registers it as IGitResourcePackageCreator; DownloadNowGitResourcePackageCacher calls CreatePackageForGitResource).
using System.IO.Compression;
using System.Linq;
using GlobExpressions;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Git;
using Octopus.Core.Packages;
using Octopus.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Common;

/// <summary>
/// Packs the files of a git resource, at its commit and matching its glob paths, into a zip in the
/// package cache. With no glob paths every file of the commit is packed.
/// </summary>
public class GitResourcePackageCreator : IGitResourcePackageCreator
{
    readonly IRawGitRepositoryFactory rawGitRepositoryFactory;
    readonly IGitRepositoryCredentialConverter credentialConverter;
    readonly IPackageCache packageCache;

    public GitResourcePackageCreator(IRawGitRepositoryFactory rawGitRepositoryFactory,
        IGitRepositoryCredentialConverter credentialConverter,
        IPackageCache packageCache)
    {
        this.rawGitRepositoryFactory = rawGitRepositoryFactory;
        this.credentialConverter = credentialConverter;
        this.packageCache = packageCache;
    }

    public async Task<StoredPackage> CreatePackageForGitResource(GitResourceIdentity identity, ILog log, CancellationToken cancellationToken)
    {
        var repository = await rawGitRepositoryFactory.GetOrCreate(new GitRepositoryAccessSettings(identity.RepositoryUri, identity.Credentials), cancellationToken);
        var credential = credentialConverter.Convert(identity.Credentials);
        var (_, commit, fileSystem) = await repository.GetCommitReader(identity.Commit, credential, cancellationToken);

        var globPaths = identity.GlobPaths ?? [];
        var filePaths = (await fileSystem.ListAllFilePaths(cancellationToken)).Files
            .Where(path => globPaths.Length == 0 || globPaths.Any(glob => Glob.IsMatch(path, glob, GlobOptions.MatchFullPath)))
            .ToArray();
        log.Verbose($"Packing {filePaths.Length} file(s) of {identity.RepositoryUri} at {commit.Value}");

        // Git resources are cached with no feed, the same identity the acquisition planning uses.
        var packageIdentity = new PackageIdentity(identity.Id, identity.Version, string.Empty);
        return await packageCache.CreateCachedPackageWithStream(packageIdentity, ".zip", async (stream, ct) =>
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            foreach (var filePath in filePaths)
            {
                var entry = archive.CreateEntry(filePath);
                await using var entryStream = entry.Open();
                await using var fileStream = await fileSystem.GetFileStream(filePath, ct);
                await fileStream.CopyToAsync(entryStream, ct);
            }
        }, cancellationToken);
    }
}
