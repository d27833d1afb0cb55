using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Serilog;
using Octopus.Diagnostics;

namespace CalvaDor.Orchestration.Targets.OfflineDrop.Journal
{
    /// <summary>
    /// Reads and writes the xml deployment journal.
    /// </summary>
    public class DeploymentJournal : IDeploymentJournal
    {
        readonly IOctopusFileSystem fileSystem;
        readonly IThrottledClusterWideMutex throttledClusterWideMutex;
        readonly string dropDirectory;

        public DeploymentJournal(
            IOctopusFileSystem fileSystem,
            IThrottledClusterWideMutex throttledClusterWideMutex,
            string dropDirectory)
        {
            this.fileSystem = fileSystem;
            this.throttledClusterWideMutex = throttledClusterWideMutex;
            this.dropDirectory = dropDirectory;
        }

        string JournalPath => Path.Combine(dropDirectory, "journal.xml");

        string BuildMutexName()
        {
            // The full journal path is part of the name, so each drop folder gets its own lock,
            // and every process touching the same journal.xml queues on it.
            return "OfflineDropJournal_" + JournalPath;
        }

        string BuildWaitMessage()
        {
            return $"Another process is using the deployment journal in '{dropDirectory}'";
        }

        /// <summary>
        /// Adds an entry to the journal.
        /// </summary>
        /// <param name="entry">The entry to add.</param>
        /// <param name="taskLog">The task log to write diagnostic information to.</param>
        /// <param name="mutexCancellationToken">The cancellation token for obtaining the mutex.</param>
        public void AddJournalEntry(JournalEntry entry, ITaskLog taskLog, CancellationToken mutexCancellationToken)
        {
            using (throttledClusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), mutexCancellationToken, taskLog))
            {
                var element = entry.ToXmlElement();
                taskLog.Verbose($"Adding journal entry:\n{element}");
                // Read is lazy, so the existing file is parsed only when Write enumerates it,
                // still under the mutex. The new entry is appended after all existing entries.
                Write(Read().Concat(new[] {element}));
            }
        }

        /// <summary>
        /// Returns all entries in the journal.
        /// </summary>
        /// <param name="taskLog">The task log to write diagnostic information to.</param>
        /// <param name="mutexCancellationToken">The cancellation token for obtaining the mutex.</param>
        /// <returns>The journal entries.</returns>
        public List<JournalEntry> GetAllJournalEntries(ITaskLog taskLog, CancellationToken mutexCancellationToken)
        {
            using (throttledClusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), mutexCancellationToken, taskLog))
                return Read().Select(element => new JournalEntry(element)).ToList();
        }

        /// <summary>
        /// Removes entires that no longer exist from the journal.
        /// </summary>
        /// <param name="ids">The id of the journal entries to remove.</param>
        /// <param name="taskLog">The task log to write diagnostic information to.</param>
        /// <param name="mutexCancellationToken">The cancellation token for obtaining the mutex.</param>
        public void RemoveJournalEntries(IEnumerable<string> ids, ITaskLog taskLog, CancellationToken mutexCancellationToken)
        {
            using (throttledClusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), mutexCancellationToken, taskLog))
            {
                var entries = Read();
                // Entries without an Id attribute are always kept. The ids sequence is enumerated
                // once per journal element, so a lazily computed sequence is re-evaluated each
                // time.
                Write(entries.Where(x =>
                {
                    var id = x.Attribute("Id");
                    return id is null || !ids.Contains(id.Value);
                }));
            }
        }

        /// <summary>
        /// Lazy iterator: the journal is opened only when enumerated, and it stays open until
        /// enumeration ends. A missing file yields no entries. An existing file must have a
        /// Deployments root element.
        /// </summary>
        IEnumerable<XElement> Read()
        {
            if (!fileSystem.FileExists(JournalPath))
                yield break;

            using (var file = fileSystem.OpenFile(JournalPath, FileAccess.Read, FileShare.Read))
            {
                var document = XDocument.Load(file);
                foreach (var element in document.Element("Deployments").Elements())
                {
                    yield return element;
                }
            }
        }

        void Write(IEnumerable<XElement> elements)
        {
            // The first write into a fresh drop folder creates the folder.
            fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(JournalPath));

            // A fresh GUID per write keeps concurrent or leftover temp files from colliding, for
            // example journal.xml.temp-<guid>.xml.
            var tempFilePath = JournalPath + ".temp-" + Guid.NewGuid() + ".xml";
            var root = new XElement("Deployments");
            var document = new XDocument(root);
            // Enumerating here drains Read completely, which closes its handle on journal.xml
            // before the file is replaced below. Elements that still belong to the old document
            // are copied by Add rather than moved.
            foreach (var element in elements)
            {
                root.Add(element);
            }
            using (var file = fileSystem.OpenFile(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                document.Save(file);

            // This runs only after the whole document has been saved to the temp file, so a
            // failure while saving leaves the current journal untouched.
            fileSystem.OverwriteAndDelete(JournalPath, tempFilePath);
        }
    }

    /// <summary>
    /// Same file name, format and mutex name as DeploymentJournal, so instances of either class on
    /// the same drop folder exclude each other. Mutex waits are cancelled through the task
    /// context's token instead of a token passed by the caller.
    /// </summary>
    public class FROZEN_DeploymentJournal
    {
        readonly IOctopusFileSystem fileSystem;
        readonly ITaskContext taskContext;
        readonly IThrottledClusterWideMutex throttledClusterWideMutex;
        readonly string dropDirectory;

        public FROZEN_DeploymentJournal(
            IOctopusFileSystem fileSystem,
            ITaskContext taskContext,
            IThrottledClusterWideMutex throttledClusterWideMutex,
            string dropDirectory)
        {
            this.fileSystem = fileSystem;
            this.taskContext = taskContext;
            this.throttledClusterWideMutex = throttledClusterWideMutex;
            this.dropDirectory = dropDirectory;
        }

        string JournalPath => Path.Combine(dropDirectory, "journal.xml");

        string BuildMutexName()
        {
            return "OfflineDropJournal_" + JournalPath;
        }

        string BuildWaitMessage()
        {
            return $"Another process is using the deployment journal in '{dropDirectory}'";
        }

        /// <summary>
        /// Adds an entry to the journal.
        /// </summary>
        /// <param name="entry">The entry to add.</param>
        /// <param name="taskLog">The task log to write diagnostic information to.</param>
        public void AddJournalEntry(JournalEntry entry, ITaskLog taskLog)
        {
            using (throttledClusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), taskContext.CancellationToken, taskLog))
            {
                var element = entry.ToXmlElement();
                taskLog.Verbose($"Adding journal entry:\n{element}");
                Write(Read().Concat(new[] {element}));
            }
        }

        /// <summary>
        /// Returns all entries in the journal.
        /// </summary>
        /// <param name="taskLog">The task log to write diagnostic information to.</param>
        /// <returns>The journal entries.</returns>
        public List<JournalEntry> GetAllJournalEntries(ITaskLog taskLog)
        {
            using (throttledClusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), taskContext.CancellationToken, taskLog))
                return Read().Select(element => new JournalEntry(element)).ToList();
        }

        /// <summary>
        /// Removes entires that no longer exist from the journal.
        /// </summary>
        /// <param name="ids">The id of the journal entries to remove.</param>
        /// <param name="taskLog">The task log to write diagnostic information to.</param>
        public void RemoveJournalEntries(IEnumerable<string> ids, ITaskLog taskLog)
        {
            using (throttledClusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), taskContext.CancellationToken, taskLog))
            {
                var entries = Read();
                Write(entries.Where(x =>
                {
                    var id = x.Attribute("Id");
                    return id is null || !ids.Contains(id.Value);
                }));
            }
        }

        IEnumerable<XElement> Read()
        {
            if (!fileSystem.FileExists(JournalPath))
                yield break;

            using (var file = fileSystem.OpenFile(JournalPath, FileAccess.Read, FileShare.Read))
            {
                var document = XDocument.Load(file);
                foreach (var element in document.Element("Deployments").Elements())
                {
                    yield return element;
                }
            }
        }

        void Write(IEnumerable<XElement> elements)
        {
            fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(JournalPath));

            var tempFilePath = JournalPath + ".temp-" + Guid.NewGuid() + ".xml";
            var root = new XElement("Deployments");
            var document = new XDocument(root);
            foreach (var element in elements)
            {
                root.Add(element);
            }
            using (var file = fileSystem.OpenFile(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                document.Save(file);

            fileSystem.OverwriteAndDelete(JournalPath, tempFilePath);
        }
    }
}
