/*
 * Reads an import source laid out as a directory tree: JSON documents anywhere under the root,
 * script files under Projects, attachment files under Attachments and task log text files under
 * TaskLogs. Each reader is a lazy iterator, so files are opened only as the caller enumerates and
 * stay open until the caller moves past them. Documents are parsed with one serializer built from
 * the given settings, and that serializer goes to each ImportedDocument together with the master
 * key encryption. Task log lines are streamed file by file as one sequence, then handed to the
 * non-legacy splitter and format converter this provider returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.ImportProcess.TaskLogs;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Model;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess.SourceProviders
{
    public class ExportedFilesSourceProvider : IImportedDocumentSource
    {
        private readonly string directoryPath;
        private readonly IMasterKeyEncryption encryption;
        private readonly JsonSerializerSettings jsonSerializerSettings;
        private readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// Defaults to the Octopus log; the second constructor replaces it after the chained
        /// constructor has run.
        /// </summary>
        private readonly Octopus.Diagnostics.ILog log = Octopus.Shared.Diagnostics.Log.Octopus();

        public ExportedFilesSourceProvider(string directoryPath, IMasterKeyEncryption encryption, IOctopusFileSystem fileSystem, JsonSerializerSettings jsonSerializerSettings)
        {
            this.directoryPath = directoryPath;
            this.encryption = encryption;
            this.fileSystem = fileSystem;
            this.jsonSerializerSettings = jsonSerializerSettings;
        }

        public ExportedFilesSourceProvider(string directoryPath, IMasterKeyEncryption encryption, IOctopusFileSystem fileSystem, JsonSerializerSettings jsonSerializerSettings, Octopus.Diagnostics.ISystemLog systemLog)
            : this(directoryPath, encryption, fileSystem, jsonSerializerSettings)
        {
            log = systemLog;
        }

        public IEnumerable<ImportedDocument> ReadDocuments()
        {
            // Nothing here runs until the caller starts enumerating, because the method is an
            // iterator.
            var files = this.fileSystem.EnumerateFilesRecursively(this.directoryPath, "*.json");

            // Created once per enumeration and shared by every document read in it.
            var serializer = JsonSerializer.Create(jsonSerializerSettings);

            foreach (var file in files)
            {
                // A metadata.json at any depth is skipped, whatever its letter case.
                if (string.Equals(Path.GetFileName(file), "metadata.json", StringComparison.OrdinalIgnoreCase))
                    continue;

                log.TraceFormat("Processing {0}", file);

                using (var fs = File.OpenText(file))
                using (var reader = new JsonTextReader(fs))
                {
                    // Only files whose first token starts an object are read; an empty file or one
                    // holding an array is passed over without a log entry.
                    reader.Read();
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        // ReadFrom consumes the whole first top-level object, and anything after
                        // it in the file is ignored.
                        var obj = JToken.ReadFrom(reader) as JObject;
                        if (obj != null)
                        {
                            var imported = new ImportedDocument(obj, serializer, this.encryption);

                            // A document whose type cannot be resolved is logged as a warning and
                            // skipped, so the import carries on.
                            if (imported.DocumentType != null)
                            {
                                log.TraceFormat("Found {0} {1}", file, imported.SourceId);
                                yield return imported;
                            }
                            else
                                log.WarnFormat("DocumentType missing for {0}, sourceId={1}", file, imported.SourceId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the Projects subfolder is searched, with all three patterns in one call.
        /// </summary>
        public IEnumerable<string> GetScriptFiles()
        {
            // Add .ps1 as everything was a ps1 script once.
            // Add .sh as they're a newer addition to the import/export process.
            var files = this.fileSystem.EnumerateFilesRecursively(Path.Combine(this.directoryPath, "Projects"), "*.csx", "*.ps1", "*.sh");
            return files;
        }

        public IEnumerable<ImportedAttachment> ReadAttachments()
        {
            var attachmentsDir = Path.Combine(directoryPath, "Attachments");
            // A missing Attachments folder yields nothing instead of failing.
            if (!fileSystem.DirectoryExists(attachmentsDir))
                yield break;

            var attachmentFiles = fileSystem.EnumerateFilesRecursively(attachmentsDir, "*.*");
            foreach (var file in attachmentFiles)
            {
                log.TraceFormat("Processing {0}", file);

                // Need to strip any extensions the attachment file may have had as it was part of the document id.
                // (Docs-Web-123.zip could legitimately be from the documents "Docs-Web-123.zip" and "Docs-Web-123")
                var attachmentId = Path.GetFileNameWithoutExtension(file);

                // Each attachment is loaded whole into memory, one file per step of the
                // enumeration.
                var attachmentData = File.ReadAllBytes(file);
                yield return new ImportedAttachment(attachmentData, attachmentId);
            }
        }

        /// <summary>
        /// Used for paths returned by GetScriptFiles.
        /// </summary>
        public string ReadAllText(string scriptFile)
        {
            return fileSystem.ReadAllText(scriptFile);
        }

        public IEnumerable<string> GetTaskLogLines()
        {
            var taskLogsDirectory = Path.Combine(directoryPath, "TaskLogs");
            // A missing TaskLogs folder yields no lines.
            if (!fileSystem.DirectoryExists(taskLogsDirectory))
                 yield break;
            
            // Unlike the other readers this search is not recursive, and the lines of every file
            // are joined into one sequence with nothing marking where a file ends.
            var files = fileSystem.EnumerateFiles(taskLogsDirectory);
            foreach (var file in files)
            {
                log.TraceFormat("Processing {0}", file);

                using (var reader = File.OpenText(file))
                {
                    var count = 0;
                    string currentLine;
                    while ((currentLine = reader.ReadLine()) != null)
                    {
                        yield return currentLine;

                        // The count restarts for each file, so a 25000-line file logs progress at
                        // 10000 and 20000.
                        if (++count%10000 == 0)
                        {
                            log.VerboseFormat("Reading log line {0}", count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs with the per-file log lines above; the legacy backup source returns legacy
        /// variants instead.
        /// </summary>
        public ITaskLogFileSplitter GetTaskLogFileSplitter(ImportContext context)
        {
            return new TaskLogFileSplitter(context);
        }

        public ITaskLogFormatConverter GetTaskLogFormatConverter(ImportContext context)
        {
            return new TaskLogFormatConverter(context);
        }
    }
}
