/*
 * Exercises the offline drop deployment journal against a real temporary directory and a
 * substituted cluster-wide mutex. Then checks the retention policy that deletes drop folders,
 * using a substituted journal and file system.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Core.Threading;
using Octopus.Shared.Util;

namespace Octopus.Tests.Server;

public sealed class OfflineDropJournalTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own unique directory, which Dispose deletes recursively if the
    /// journal created it.
    /// </summary>
    readonly string dropDirectory = Path.Combine(Path.GetTempPath(), "drop-" + Guid.NewGuid());
    readonly IThrottledClusterWideMutex mutex = Substitute.For<IThrottledClusterWideMutex>();
    readonly ITaskLog log = Substitute.For<ITaskLog>();

    public void Dispose()
    {
        if (Directory.Exists(dropDirectory))
            Directory.Delete(dropDirectory, true);
    }

    /// <summary>
    /// A new journal on every call means anything read back must have come from the file, not from
    /// one instance's memory.
    /// </summary>
    DeploymentJournal Journal() => new(new OctopusPhysicalFileSystem(), mutex, dropDirectory);

    /// <summary>
    /// The day number feeds both the package version suffix and the install date. The tenant is
    /// left null.
    /// </summary>
    static JournalEntry Entry(string id, int day)
        => new(id, "Environments-1", null!, "Projects-1", "App", "1.0." + day, "Web", new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc), "/drop/" + id);

    [Fact]
    public void Drop_journal_appends_entries_to_its_file_under_the_mutex_of_that_file()
    {
        Journal().AddJournalEntry(Entry("D1", 1), log, CancellationToken.None);
        Journal().AddJournalEntry(Entry("D2", 2), log, CancellationToken.None);

        var entries = Journal().GetAllJournalEntries(log, CancellationToken.None);

        Assert.Equal(new[] { "D1", "D2" }, entries.Select(e => e.Id));
        Assert.Equal(("1.0.2", new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), (string?)null), (entries[1].PackageVersion, entries[1].InstalledOn, entries[1].TenantId));
        // Three acquisitions, one for each of the two adds and one for the read. Each is taken
        // under a lock named from the prefix and the full path of journal.xml.
        mutex.Received(3).Acquire("OfflineDropJournal_" + Path.Combine(dropDirectory, "journal.xml"), Arg.Any<string>(), Arg.Any<CancellationToken>(), log);
    }

    [Fact]
    public void Drop_journal_removes_only_the_named_entries_and_reads_empty_without_a_file()
    {
        // Reading before any entry was written finds no file and returns an empty list.
        Assert.Empty(Journal().GetAllJournalEntries(log, CancellationToken.None));
        foreach (var day in new[] { 1, 2, 3 })
            Journal().AddJournalEntry(Entry("D" + day, day), log, CancellationToken.None);

        // D9 was never added and is ignored without an error.
        Journal().RemoveJournalEntries(new[] { "D1", "D3", "D9" }, log, CancellationToken.None);

        Assert.Equal(new[] { "D2" }, Journal().GetAllJournalEntries(log, CancellationToken.None).Select(e => e.Id));
    }

    [Fact]
    public void Drop_retention_deletes_a_folder_shared_only_by_removed_deployments()
    {
        var journal = Substitute.For<IDeploymentJournal>();
        var files = Substitute.For<IOctopusFileSystem>();
        // Every directory is reported as existing, so deletion depends only on which entries the
        // policy removes.
        files.DirectoryExists(Arg.Any<string>()).Returns(true);
        JournalEntry InFolder(string id, int day, string folder)
            => new(id, "Environments-1", null!, "Projects-1", "App", "1.0." + day, "Web", new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc), folder);
        journal.GetAllJournalEntries(log, Arg.Any<CancellationToken>()).Returns(new List<JournalEntry> { InFolder("D1", 1, "/drop/shared"), InFolder("D2", 2, "/drop/shared"), InFolder("D3", 3, "/drop/D3") });

        // Retention keeps zero items for Web. D1 and D2 share one folder, which must go, while
        // D3's own folder must stay.
        new RetentionPolicy(files, journal, Substitute.For<Octopus.Time.IClock>()).ApplyRetentionPolicy("Web", Octopus.Core.Resources.RetentionUnit.Items, 0, log);

        files.Received().DeleteDirectory("/drop/shared", Arg.Any<DeletionOptions>());
        files.DidNotReceive().DeleteDirectory("/drop/D3", Arg.Any<DeletionOptions>());
    }
}
