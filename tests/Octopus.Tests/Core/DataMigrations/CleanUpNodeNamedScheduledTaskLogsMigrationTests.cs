/*
 * Checks that the migration deleting aged scheduled task log files finishes, even when its running
 * count overtakes the total recorded by an earlier run. Real files in a temp directory are dated
 * sixty days back. The file system and paths substitutes point the migration at that directory.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Features.DataMigrations;
using Octopus.Core.Model.DataMigrations;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Tests.Core.DataMigrations;

public class CleanUpNodeNamedScheduledTaskLogsMigrationTests
{
    [Fact]
    public async Task Migration_completes_when_files_that_expired_after_the_first_run_push_the_count_past_the_total()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "scheduledtasks_node1_a.txt", "scheduledtasks_node1_b.txt" })
        {
            var path = Path.Combine(directory, name);
            File.WriteAllText(path, "log");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-60));
        }

        var fileSystem = Substitute.For<IOctopusFileSystem>();
        // Enumeration ignores the search patterns and lists the real directory, so both files are
        // offered.
        fileSystem.EnumerateFiles(directory, Arg.Any<string[]>()).Returns(_ => Directory.GetFiles(directory));
        var paths = Substitute.For<IOctopusPaths>();
        paths.TaskLogDirectory.Returns(directory);
        var migration = new CleanUpNodeNamedScheduledTaskLogsMigration(fileSystem, paths, DefaultClock.Instance, Substitute.For<Serilog.ILogger>());

        // An earlier run counted two files and deleted one; since then another file has expired.
        var state = new CleanUpNodeNamedScheduledTaskLogsMigrationState { TotalFilesToProcess = 2, FilesProcessed = 1 };

        var result = await migration.Execute(state, CancellationToken.None);

        // Both files are deleted in this run, taking the count from 1 to 3, past the total of 2,
        // and the batch is still reported as the last.
        Assert.Equal(3, state.FilesProcessed);
        Assert.True(result.WasLastBatch);
        Assert.Empty(Directory.GetFiles(directory));
    }
}
