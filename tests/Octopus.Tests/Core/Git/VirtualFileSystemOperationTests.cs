/*
 * Checks that listing a folder in a virtual file system operation includes pending writes inside
 * that folder only.
 */
using Octopus.Core.Git.Transactions;
using Octopus.Git.Repositories;

namespace Octopus.Tests.Core.Git;

public class VirtualFileSystemOperationTests
{
    [Fact]
    public async Task A_written_file_beside_the_folder_is_not_listed_as_one_of_its_files()
    {
        var inner = Substitute.For<IReadOnlyFileSystem>();
        inner.GetFilesTextForPath("runbooks", Arg.Any<CancellationToken>()).Returns(Array.Empty<TextFile>());
        var operation = new VirtualFileSystemOperation(inner);

        await operation.WriteFile("runbooks/deploy.ocl", "a", CancellationToken.None);
        // This path starts with the folder's name but sits beside the folder, so it must not be
        // listed.
        await operation.WriteFile("runbooks.ocl", "b", CancellationToken.None);

        var files = await operation.GetFilesTextForPath("runbooks", CancellationToken.None);

        // The listed file name is relative to the folder.
        Assert.Equal(new[] { new TextFile("deploy.ocl", "a") }, files);
    }
}
