/*
 * Keeps a record of deployments in "journal.xml" inside a drop directory, as a "Deployments" root
 * with one child element per entry. Each public read or change holds a cluster-wide mutex named
 * after the journal path. Changes read the whole file, build a complete new document in a
 * temporary file, and then swap it in. GetLatestInstallation filters the result of
 * GetAllJournalEntries, so it takes the lock through that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using ILog = Octopus.Diagnostics.ILog;

namespace Octopus.Worker.OfflineDrop.Journal
{
    public class DeploymentJournal : IDeploymentJournal
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly ILog log = Log.Octopus();
        private readonly ITaskContext taskContext;
        private readonly IClusterWideMutex clusterWideMutex;
        readonly string dropDirectory;

        public DeploymentJournal(IOctopusFileSystem fileSystem, ITaskContext taskContext, IClusterWideMutex clusterWideMutex, string dropDirectory)
        {
            this.fileSystem = fileSystem;
            this.taskContext = taskContext;
            this.clusterWideMutex = clusterWideMutex;
            this.dropDirectory = dropDirectory;
        }

        string JournalPath
        {
            get { return System.IO.Path.Combine(dropDirectory, "journal.xml"); }
        }

        string BuildMutexName()
        {
            // The name includes the full journal path, so separate drop directories do not block
            // each other while users of the same journal do.
            return string.Format("OfflineDropJournal_{0}", JournalPath);
        }

        string BuildWaitMessage()
        {
            return string.Format("Another process is using the deployment journal in '{0}'", dropDirectory);
        }

        public void AddJournalEntry(JournalEntry entry)
        {
            // The mutex is held across both the read and the write, so two concurrent appends
            // cannot overwrite each other's entries; the wait can be cancelled through the task's
            // token.
            using (clusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), taskContext.CancellationToken))
            {
                var element = entry.ToXmlElement();
                log.Verbose(string.Format("Adding journal entry:\n{0}", element));

                // Read is lazy, so the existing file is read inside Write's loop and released
                // before the temporary file is saved and swapped in.
                Write(Read().Concat(new[] { element }));
            }
        }

        public List<JournalEntry> GetAllJournalEntries()
        {
            using (clusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), taskContext.CancellationToken))
            {
                return Read().Select(element => new JournalEntry(element)).ToList();
            }
        }

        public void RemoveJournalEntries(IEnumerable<string> ids)
        {
            using (clusterWideMutex.Acquire(BuildMutexName(), BuildWaitMessage(), taskContext.CancellationToken))
            {
                var entries = Read();
                // Entries with no Id attribute are always kept; the rest are dropped when their Id
                // is in ids, matched case-sensitively.
                Write(entries.Where(x =>
                {
                    var attribute = x.Attribute("Id");
                    return attribute == null || !ids.Contains(attribute.Value);
                }));
            }
        }

        public JournalEntry GetLatestInstallation(string retentionPolicySubset)
        {
            return GetLatestInstallation(retentionPolicySubset, null, null);
        }

        public JournalEntry GetLatestInstallation(string retentionPolicySubset, string packageId, string packageVersion)
        {
            // Matching is case-insensitive, and a null packageId or packageVersion matches any
            // value. The entry with the latest InstalledOn wins, and null is returned when nothing
            // matches.
            return GetAllJournalEntries()
                .Where(e => string.Equals(retentionPolicySubset, e.RetentionPolicySet, StringComparison.OrdinalIgnoreCase)
                        && (packageId == null || string.Equals(packageId, e.PackageId, StringComparison.OrdinalIgnoreCase))
                        && (packageVersion == null || string.Equals(packageVersion, e.PackageVersion, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(o => o.InstalledOn)
                .FirstOrDefault();
        }

        IEnumerable<XElement> Read()
        {
            // A missing journal reads as empty, so the first AddJournalEntry creates the file.
            if (!fileSystem.FileExists(JournalPath)) yield break;

            using (var file = fileSystem.OpenFile(JournalPath, System.IO.FileAccess.Read, System.IO.FileShare.Read))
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
            fileSystem.EnsureDirectoryExists(System.IO.Path.GetDirectoryName(JournalPath));

            // A GUID keeps each temporary name unique beside the journal, for example
            // "journal.xml.temp-<guid>.xml".
            var tempName = JournalPath + ".temp-" + Guid.NewGuid() + ".xml";
            var root = new XElement("Deployments");
            var doc = new XDocument(new object[] { root });
            foreach (var element in elements)
                root.Add(element);

            using (var file = fileSystem.OpenFile(tempName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                doc.Save(file);
            }

            // The journal is replaced only after the new document has been fully saved to the
            // temporary file.
            fileSystem.OverwriteAndDelete(JournalPath, tempName);
        }
    }
}
