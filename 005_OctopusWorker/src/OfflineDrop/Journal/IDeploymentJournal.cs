/*
 * Keeps a record of installations. Entries can be added, listed all at once or removed by id, and
 * the latest installation can be found within a retention policy subset, optionally narrowed to a
 * package id and version.
 */
using System.Collections.Generic;

namespace Octopus.Worker.OfflineDrop.Journal
{
    public interface IDeploymentJournal
    {
        void AddJournalEntry(JournalEntry entry);

        List<JournalEntry> GetAllJournalEntries();

        void RemoveJournalEntries(IEnumerable<string> ids);

        JournalEntry GetLatestInstallation(string retentionPolicySubset);

        JournalEntry GetLatestInstallation(string retentionPolicySubset, string packageId, string packageVersion);
    }
}
