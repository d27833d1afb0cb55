/*
 * Checks that the heredoc indentation migration skips an OCL file that does not exist and still
 * rewrites each later file that does. Each existing file is written exactly once through the
 * substituted virtual file system.
 */
using Octopus.Core.Git.Schema.Migrations;
using Octopus.Core.Git.Transactions;

namespace Octopus.Tests.Core.Git;

public class Migration0006OclHeredocIndentationFixTests
{
    [Fact]
    public async Task A_missing_first_file_does_not_stop_the_later_files_being_fixed()
    {
        var files = Substitute.For<IVirtualFileSystemOperation>();
        files.FileExists("deployment_process.ocl", Arg.Any<CancellationToken>()).Returns(false);
        files.FileExists("deployment_settings.ocl", Arg.Any<CancellationToken>()).Returns(true);
        files.FileExists("variables.ocl", Arg.Any<CancellationToken>()).Returns(true);
        // Every existing file returns the same simple text, so only whether a write happens is
        // under test.
        files.GetFileText(Arg.Any<string>(), Arg.Any<CancellationToken>()).Returns("name = \"x\"");

        await new Migration0006OclHeredocIndentationFix().Execute(files, CancellationToken.None);

        await files.Received(1).WriteFile("deployment_settings.ocl", Arg.Any<string>(), Arg.Any<CancellationToken>());
        await files.Received(1).WriteFile("variables.ocl", Arg.Any<string>(), Arg.Any<CancellationToken>());
        await files.DidNotReceive().WriteFile("deployment_process.ocl", Arg.Any<string>(), Arg.Any<CancellationToken>());
    }
}
