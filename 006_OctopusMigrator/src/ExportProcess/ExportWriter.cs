/*
 * Writes exported entities, scripts, task logs and attachments under the configured export
 * directory. WriteDocuments chooses a file name for each entity and passes it to WriteFile.
 * WriteFile serialises the object to JSON with the configured settings, replaces the file through
 * the file system abstraction and logs the resulting status. It then copies any attachments the
 * entity references into a shared Attachments folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Octopus.Data.Model;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Validation;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ExportProcess
{
    public class ExportWriter
    {
        readonly IOctopusFileSystem fileSystem;
        readonly ILogWithContext log = Log.Octopus();
        readonly IAttachmentStore attachmentStore;
        readonly ExporterConfiguration configuration;

        public ExportWriter(ExporterConfiguration configuration, IOctopusFileSystem fileSystem, IAttachmentStore attachmentStore)
        {
            this.fileSystem = fileSystem;
            this.attachmentStore = attachmentStore;
            this.configuration = configuration;
        }

        /// <summary>
        /// Returns a lazy sequence, so nothing is written until the caller enumerates it. The
        /// folder name is the noun with "s" appended, so "Project" writes into
        /// &lt;Directory&gt;/Projects.
        /// </summary>
        public IEnumerable<ReplaceStatus> WriteDocuments(string singularNoun, IEnumerable<IId<object>> documents)
        {
            var pluralNoun = singularNoun + "s";
            var directoryPath = Path.Combine(configuration.Directory, pluralNoun);
            foreach (var doc in documents)
            {
                string filename;

                // ServerTask is checked first and is always named by Id, whether or not it also
                // implements IDocument. Other documents use Name, falling back to Id when Name is
                // null. Anything else uses Id.
                var serverTask = doc as ServerTask;
                var document = doc as IDocument;
                if (serverTask != null)
                    filename = serverTask.Id + ".json";
                else if (document != null)
                    filename = (document.Name ?? doc.Id?.ToString()) + ".json";
                else
                    filename = doc.Id + ".json";

                yield return WriteFile(directoryPath, filename, doc);
            }
        }

        public void CopyLogsDirectory(string logsDirectoryPath)
        {
            // The logs path is resolved to an absolute path first, then copied into a TaskLogs
            // folder under the export directory.
            var fullSourceDirPath = Path.GetFullPath(logsDirectoryPath);
            var targetDir = Path.Combine(configuration.Directory, "TaskLogs");
            fileSystem.CopyDirectory(fullSourceDirPath, targetDir, 3);
        }

        public ReplaceStatus WriteScript(string directory, string filename, string script)
        {
            fileSystem.EnsureDirectoryExists(directory);
            var filePath = Path.Combine(directory, PathSegmentValidator.MakeValid(filename));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(script)))
            {
                try
                {
                    // Unlike WriteAnyObjectToFile, a failure here is logged with the target path
                    // and then rethrown to the caller.
                    var status = fileSystem.Replace(filePath, stream, 3);
                    log.InfoFormat("  {0} {1}", status.ToString(), filePath);
                    return status;
                }
                catch (Exception)
                {
                    log.Error($"Error writing {filePath}");
                    throw;
                }
            }
        }

        public ReplaceStatus WriteFile(string directory, string filename, IId<object> obj)
        {
            // A null entity yields SkippedNull, and no attachments are exported for it.
            if (obj == null) return ReplaceStatus.SkippedNull;

            var result = WriteAnyObjectToFile(directory, filename, obj);

            // Attachments are exported after the entity file. Only the entity file's status is
            // returned; attachment results are only logged.
            ExportAttachments(obj);
            
            return result;
        }

        ReplaceStatus WriteAnyObjectToFile(string directory, string filename, IId<object> obj)
        {
            fileSystem.EnsureDirectoryExists(directory);
            // Only the file name goes through PathSegmentValidator.MakeValid; the directory is
            // used as given.
            var filePath = Path.Combine(directory, PathSegmentValidator.MakeValid(filename));

            var output = Serialize(obj);

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(output)))
            {
                var status = fileSystem.Replace(filePath, stream, 3);
                log.InfoFormat("  {0} {1}", status.ToString(), filePath);
                return status;
            }
        }

        void ExportAttachments(IId<object> obj)
        {
            var attachmentHolder = obj as IHaveAttachments;
            if (attachmentHolder != null)
            {
                var directoryPath = Path.Combine(configuration.Directory, "Attachments");
                fileSystem.EnsureDirectoryExists(directoryPath);

                foreach (var attachmentReference in attachmentHolder.AttachmentReferences)
                {
                    var attachmentKey = attachmentReference.Key;
                    // Blank keys, and keys whose stream is not found, are skipped with a warning
                    // so the remaining attachments still export.
                    if (string.IsNullOrWhiteSpace(attachmentKey))
                    {
                        log.WarnFormat("One of the attachment keys was null or whitespace for {0}", obj.Id);
                        continue;
                    }

                    // The attachment key itself becomes the file name, in one folder shared by all
                    // entities.
                    var filePath = Path.Combine(directoryPath, attachmentKey);

                    using (var attachmentStream = attachmentStore.Get(attachmentKey))
                    {
                        if (attachmentStream == null)
                        {
                            log.WarnFormat("One of the attachment streams was not found for {0}", obj.Id);
                            continue;
                        }

                        var exportStatus = fileSystem.Replace(filePath, attachmentStream, 3);
                        log.InfoFormat("  {0} {1}", exportStatus.ToString(), filePath);
                    }
                }
            }
        }

        string Serialize(IId<object> obj)
        {
            using (var outputFile = new StringWriter())
            using (var textFile = new JsonTextWriter(outputFile))
            {
                // Serialises with object as the declared type. The StringWriter text is read only
                // after the JSON writer has been flushed.
                JsonSerializer.Create(configuration.JsonSettings).Serialize(textFile, obj, typeof(object));
                textFile.Flush();
                return outputFile.ToString();
            }
        }
    }
}
