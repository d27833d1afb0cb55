/*
 * Packs a git resource from a faked repository whose commit holds four files, each containing
 * "content of " followed by its own path. A faked package cache hands over an in-memory stream as
 * the zip target. Pack records the identity passed to the cache, reopens the written zip, checks
 * that each entry's text matches its path, and returns the entry names.
 */
using System.IO.Compression;
using System.Text;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using Octopus.Core.Model.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;

namespace Octopus.Tests.Server;

public class GitResourcePackageCreatorTests
{
    /// <summary>
    /// A chart yaml, a nested chart yaml, a markdown file and a file under src let the globs both
    /// include and exclude.
    /// </summary>
    static readonly string[] Files = ["charts/app.yaml", "charts/nested/values.yaml", "charts/README.md", "src/app.yaml"];

    static async Task<(string[] Entries, PackageIdentity Identity)> Pack(params string[] globPaths)
    {
        var fileSystem = Substitute.For<IReadOnlyFileSystem>();
        fileSystem.ListAllFilePaths(Arg.Any<CancellationToken>()).Returns(new ListFilePathsResult(Files, []));
        fileSystem.GetFileStream(Arg.Any<string>(), Arg.Any<CancellationToken>())
            .Returns(call => new MemoryStream(Encoding.UTF8.GetBytes("content of " + call.Arg<string>())));
        var repository = Substitute.For<IRawGitRepository>();
        repository.GetCommitReader(Arg.Any<GitRef>(), Arg.Any<IRepositoryGitCredential>(), Arg.Any<CancellationToken>())
            .Returns((new GitCommit("abc1234"), new GitCommit("abc1234"), fileSystem));
        var repositories = Substitute.For<IRawGitRepositoryFactory>();
        repositories.GetOrCreate(Arg.Any<IGitRepositoryAccessSettings>(), Arg.Any<CancellationToken>()).Returns(repository);

        var zip = new MemoryStream();
        PackageIdentity? identity = null;
        var cache = Substitute.For<IPackageCache>();
        // The cache calls back with the stream to fill. The stub records the identity, runs the
        // writer against the test's zip stream, and returns null, since no cache result is read.
        cache.CreateCachedPackageWithStream(Arg.Any<PackageIdentity>(), ".zip", Arg.Any<Func<Stream, CancellationToken, Task>>(), Arg.Any<CancellationToken>())
            .Returns(async call =>
            {
                identity = call.Arg<PackageIdentity>();
                await call.Arg<Func<Stream, CancellationToken, Task>>()(zip, CancellationToken.None);
                return null!;
            });

        var gitResource = new GitResourceIdentity("https://example.com/repo.git", new GitCommit("abc1234"), globPaths, new AnonymousGitRepositoryAccessCredential());
        await new GitResourcePackageCreator(repositories, Substitute.For<IGitRepositoryCredentialConverter>(), cache)
            .CreatePackageForGitResource(gitResource, Substitute.For<ILog>(), CancellationToken.None);

        // Rewinds the stream the creator wrote to before reading it back as an archive.
        zip.Position = 0;
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            using var reader = new StreamReader(entry.Open());
            Assert.Equal("content of " + entry.FullName, reader.ReadToEnd());
        }
        return (archive.Entries.Select(e => e.FullName).ToArray(), identity!);
    }

    [Fact]
    public async Task A_git_resource_is_packed_as_a_zip_of_the_files_matching_its_glob_paths_under_its_own_identity_with_no_feed()
    {
        var (entries, identity) = await Pack("charts/*.yaml", "src/**");

        Assert.Equal(["charts/app.yaml", "src/app.yaml"], entries);
        var gitResource = new GitResourceIdentity("https://example.com/repo.git", new GitCommit("abc1234"), ["charts/*.yaml", "src/**"], new AnonymousGitRepositoryAccessCredential());
        Assert.Equal(gitResource.Id, identity.Id);
        Assert.Equal(gitResource.Version, identity.Version);
        // The id and version come from the git resource itself, and the feed id is empty because
        // the package comes from no feed.
        Assert.Equal(string.Empty, identity.FeedId);
    }

    [Fact]
    public async Task A_git_resource_without_glob_paths_packs_every_file_of_the_commit()
    {
        var (entries, _) = await Pack();

        Assert.Equal(Files, entries);
    }
}
