/*
 * Journal of deployment entries: add one entry, read all entries, or remove entries by id. Every
 * call takes a task log and a token named mutexCancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Targets.OfflineDrop.Journal;

public interface IDeploymentJournal
{
    void AddJournalEntry(JournalEntry entry, ITaskLog taskLog, CancellationToken mutexCancellationToken);
        
    List<JournalEntry> GetAllJournalEntries(ITaskLog taskLog, CancellationToken mutexCancellationToken);
        
    void RemoveJournalEntries(IEnumerable<string> ids, ITaskLog taskLog, CancellationToken mutexCancellationToken);
}
