/*
 * Stores activity log entries as lines in one text file per top-level correlation id, and reads a
 * file back as a tree of nodes. Both Append overloads go through AppendLine, which holds a shared
 * read lock and reuses one cached Writer per file path. A one-shot timer fires ten seconds after
 * construction and again ten seconds after each pass; each pass takes the write lock and disposes
 * writers that have been idle. DeleteLog takes the same write lock so it can close a file before
 * deleting it. GetLog feeds each line to ParseLine, which builds NodeBuilders linked by
 * correlation-id prefix, and ToTree returns the roots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Security.Masking;
using Pipefish;
using Pipefish.Core;

namespace CalvaDor.Orchestration.Logging
{
    public class DirectoryActivityLogStorage : IActivityLogStorage
    {
        /// <summary>
        /// Keyed by full file path, not correlation id, so every correlation id that shares a head
        /// shares one Writer and one open file handle.
        /// </summary>
        private readonly ConcurrentDictionary<string, Writer> writers = new ConcurrentDictionary<string, Writer>();
        private readonly string rootDirectory;
        private readonly Timer cleanup;
        /// <summary>
        /// Appenders share the read lock, while cleanup and DeleteLog take the write lock, so a
        /// Writer cannot be removed and disposed while an append is using it.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim cleanupLock = new System.Threading.ReaderWriterLockSlim();

        public DirectoryActivityLogStorage(ICalvaDorStorageConfiguration octopusConfiguration)
        {
            rootDirectory = octopusConfiguration.ActivityLogDirectory;
            if (!Directory.Exists(rootDirectory))
                Directory.CreateDirectory(rootDirectory);

            cleanup = new Timer(CleanupTimerTicked);
            // The period is infinite, so the timer fires once; CleanupTimerTicked pauses and
            // re-arms it, so passes never overlap.
            cleanup.Change(10000, Timeout.Infinite);
        }

        public void Append(LogMessageEvent logMessageEvent)
        {
            // Field order is type "L", id, round-trip ("O") timestamp, category, sender, message,
            // detail; ParseLine reads the fields back by these positions.
            AppendLine(logMessageEvent.CorrelationId,
                       "L",
                       logMessageEvent.CorrelationId,
                       logMessageEvent.Occurred.ToString("O", CultureInfo.InvariantCulture),
                       logMessageEvent.Category.ToString(),
                       logMessageEvent.GetMessage().From.ToString(),
                       logMessageEvent.MessageText.ApplyTo(),
                       logMessageEvent.Detail.ApplyTo());
        }

        public void Append(ProgressMessageEvent logMessage)
        {
            // Same layout with type "P", and the percentage in the seventh slot, formatted in the
            // invariant culture so int.Parse can read it back.
            AppendLine(logMessage.CorrelationId,
                       "P",
                       logMessage.CorrelationId,
                       logMessage.Occurred.ToString("O", CultureInfo.InvariantCulture),
                       logMessage.Category.ToString(),
                       logMessage.GetMessage().From.ToString(),
                       logMessage.Message.ApplyTo(),
                       logMessage.Percentage.ToString(CultureInfo.InvariantCulture));
        }

        private void AppendLine(string correlationId, params string[] line)
        {
            var path = GetLogFilePath(correlationId);

            cleanupLock.EnterReadLock();
            try
            {
                // The lookup and the write both happen under the read lock, so cleanup cannot
                // dispose this writer between them.
                var writer = writers.GetOrAdd(path, p => new Writer(path));
                writer.AppendLine(line);
            }
            finally
            {
                cleanupLock.ExitReadLock();
            }
        }

        private void CleanupTimerTicked(object state)
        {
            try
            {
                // Pause the timer
                cleanup.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch
            {
            }

            cleanupLock.EnterWriteLock();
            try
            {
                var cleanupList = new List<string>();
                foreach (var item in writers)
                {
                    // A removed writer loses nothing: the next append opens a new Writer in Append
                    // mode at the end of the same file.
                    if (item.Value.HasExpired)
                        cleanupList.Add(item.Key);
                }

                foreach (var item in cleanupList)
                {
                    Writer removed;
                    if (writers.TryRemove(item, out removed))
                        removed.Dispose();
                }
            }
            finally
            {
                cleanupLock.ExitWriteLock();
            }

            try
            {
                // Restart the timer
                cleanup.Change(10000, Timeout.Infinite);
            }
            catch
            {
            }
        }


        public IList<ActivityLogTreeNode> GetLog(string correlationId)
        {
            var path = GetLogFilePath(correlationId);

            // A log that was never written, or was deleted, returns an empty list rather than
            // throwing.
            if (!File.Exists(path))
                return new List<ActivityLogTreeNode>();

            var correlationIdToNode = new Dictionary<string, NodeBuilder>();

            // ReadWrite sharing lets the file be read while a Writer still holds it open for
            // appending.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(f, Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    ParseLine(line, correlationIdToNode);
                }
            }

            return ToTree(correlationIdToNode);
        }

        public static IList<ActivityLogTreeNode> ToTree(Dictionary<string, NodeBuilder> correlationIdToNode)
        {
            // Only parentless nodes are returned; for example, the ids "Task-1", "Task-1/1" and
            // "Task-1/1/2" yield a single root with nested children.
            return correlationIdToNode.Where(n => n.Value.Parent == null).Select(n => n.Value.ToTreeNode()).ToList();
        }

        public void DeleteLog(string correlationId)
        {
            var path = GetLogFilePath(correlationId);

            cleanupLock.EnterWriteLock();
            try
            {
                Writer removed;
                // The writer is disposed first so its file handle is released before the file is
                // removed.
                if (writers.TryRemove(path, out removed))
                    removed.Dispose();

                if (!File.Exists(path))
                    return;

                File.Delete(path);
            }
            finally
            {
                cleanupLock.ExitWriteLock();
            }
        }

        public static void ParseLine(string line, IDictionary<string, NodeBuilder> correlationIdToNode)
        {
            // Each line must be a JSON array of strings. JSON null and arrays with fewer than
            // seven elements are skipped, but bad JSON, a bad timestamp, an unknown category name
            // or a non-numeric percentage throws and ends the read.
            var parts = JsonConvert.DeserializeObject<string[]>(line);
            if (parts == null || parts.Length < 7)
                return;

            var logType = parts[0];
            var correlationId = parts[1];
            var occured = DateTimeOffset.ParseExact(parts[2], "O", CultureInfo.InvariantCulture);
            var category = (ActivityLogEntryCategory)Enum.Parse(typeof(ActivityLogEntryCategory), parts[3]);
            var from = new ActorId(parts[4]);
            var message = parts[5];
            // The seventh element is the detail for "L" lines and the percentage for "P" lines;
            // any other type gets neither.
            var detail = logType == "L" ? parts[6] : null;
            var percentage = logType == "P" ? (int?)int.Parse(parts[6]) : null;

            var node = GetNode(correlationId, correlationIdToNode);
            // Entries are kept in file order here; ToTreeNode sorts them by time.
            node.LogEntries.Add(new ActivityLogEntry(occured, category, @from, message, detail, percentage));
        }

        private static NodeBuilder GetNode(string correlationId, IDictionary<string, NodeBuilder> nodes)
        {
            NodeBuilder node;
            if (nodes.TryGetValue(correlationId, out node))
                return node;

            node = new NodeBuilder(correlationId);
            nodes.Add(correlationId, node);

            // The parent id is the text before the last '/': "Task-1/2/3" gives "Task-1/2", and
            // that gives "Task-1". Missing ancestors are created recursively, so a child line read
            // before its parent still joins the tree.
            var idx = correlationId.LastIndexOf('/');
            if (idx < 0)
                return node;
            var parentCorrelationId = correlationId.Substring(0, idx);

            var parent = GetNode(parentCorrelationId, nodes);
            parent.Children.Add(node);
            node.Parent = parent;

            return node;
        }

        private string GetLogFilePath(string correlationId)
        {
            // Task-1234/1 will be stored in Task-1234.txt because the top level task has no /x
            // e.g., typically what we want so we don't create lots of tiny files
            
            var head = correlationId.Split('/').FirstOrDefault() ?? correlationId;

            var path = Path.Combine(rootDirectory, head + ".txt");
            return path;
        }

        private class Writer : IDisposable
        {
            private readonly FileStream stream;
            private readonly StreamWriter streamWriter;
            private readonly JsonTextWriter jsonWriter;
            private readonly JsonSerializer serializer;
            private readonly object sync = new object();
            private DateTimeOffset lastWritten;

            public Writer(string logFilePath)
            {
                lastWritten = DateTimeOffset.UtcNow;
                // Append mode creates a missing file and writes at its end; ReadWrite sharing lets
                // GetLog open the file while it is held here.
                stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                streamWriter = new StreamWriter(stream, Encoding.UTF8);
                jsonWriter = new JsonTextWriter(streamWriter);
                serializer = new JsonSerializer();
            }

            public void AppendLine(params string[] line)
            {
                lock (sync)
                {
                    // We write in this format so it's a little better for humans to parse when using log files directly
                    // It means each line is a json array, and there's a newline between
                    // each line.
                    serializer.Serialize(jsonWriter, line);
                    // The newline after each array keeps one record per line, which is what
                    // GetLog's ReadLine loop expects.
                    jsonWriter.WriteWhitespace(Environment.NewLine);
                    // Flushing after every line pushes it out to the file stream, so a concurrent
                    // GetLog can see it.
                    jsonWriter.Flush();

                    lastWritten = DateTimeOffset.UtcNow;
                }
            }

            public bool HasExpired
            {
                get
                {
                    // Because cleanup runs about every ten seconds, an idle writer is closed
                    // roughly ten to twenty seconds after its last write.
                    return DateTimeOffset.UtcNow.Subtract(lastWritten) > TimeSpan.FromSeconds(10);
                }
            }

            public void Dispose()
            {
                // Taking the same lock as AppendLine keeps the streams from closing in the middle
                // of a write.
                lock (sync)
                {
                    jsonWriter.Close();
                    streamWriter.Dispose();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// A mutable node that collects entries and children while a file is parsed, then converts
        /// to the finished tree node.
        /// </summary>
        public class NodeBuilder
        {
            private readonly string correlationId;

            public NodeBuilder(string correlationId)
            {
                this.correlationId = correlationId;
                LogEntries = new List<ActivityLogEntry>();
                Children = new List<NodeBuilder>();
            }

            public List<ActivityLogEntry> LogEntries { get; private set; }
            public List<NodeBuilder> Children { get; private set; }
            public NodeBuilder Parent { get; set; }

            public ActivityLogTreeNode ToTreeNode()
            {
                // Recursive: entries are sorted by Occurred, and children stay in the order their
                // ids were first seen in the file.
                return new ActivityLogTreeNode(correlationId, LogEntries.OrderBy(e => e.Occurred), Children.Select(c => c.ToTreeNode()));
            }
        }
    }
}
