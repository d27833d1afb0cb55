/*
 * Reads a legacy backup, an Open Packaging Conventions file whose parts are decrypted with the
 * master key. It has a key check part, a gzip-compressed JSON part holding Docs and Attachments
 * arrays, and an optional gzip-compressed task log part. Each reader opens the package itself and
 * streams from it lazily, holding it only while enumeration runs. Documents and attachments go
 * through a Pipeline limited to four workers, whose tokens are linked to one master source that
 * Dispose cancels. ReadDocuments checks the master key before yielding anything, and after the
 * last document it fails if no Lifecycle document was seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.ImportProcess.TaskLogs;
using Octopus.Migrator.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Model;

namespace Octopus.Migrator.ImportProcess.SourceProviders
{
    public class LegacyOctopusBackup : IImportedDocumentSource, IDisposable
    {
        private readonly string filePath;
        public readonly IMasterKeyEncryption encryption;
        /// <summary>
        /// Built once in the constructor and shared by every document read from this backup.
        /// </summary>
        public readonly JsonSerializer serializer;
        /// <summary>
        /// Set while ReadDocuments enumerates, and checked only once its pipeline has been fully
        /// consumed.
        /// </summary>
        private bool lifecycleSeen;
        private readonly ILogWithContext log = Log.Octopus();
        /// <summary>
        /// Parent of every pipeline's linked token source, so cancelling it in Dispose reaches each
        /// pipeline still running.
        /// </summary>
        private readonly CancellationTokenSource masterCancellationTokenSource = new CancellationTokenSource();

        public LegacyOctopusBackup(string filePath, IMasterKeyEncryption encryption,
            JsonSerializerSettings jsonSerializerSettings)
        {
            this.filePath = filePath;
            this.encryption = encryption;
            serializer = JsonSerializer.Create(jsonSerializerSettings);
        }

        IEnumerable<ImportedDocument> SourceDocs()
        {
            foreach (var jsonDocument in ReadArrayProperty("Docs"))
            {
                var imported = new ImportedDocument(jsonDocument, serializer, encryption);
                // Entries with no resolvable type, and those marked deleted, are dropped before
                // they reach the pipeline.
                if (imported.DocumentType == null || imported.Deleted)
                    continue;

                yield return imported;
            }
        }

        public IEnumerable<ImportedDocument> ReadDocuments()
        {
            // Because this is an iterator, the key check runs on the first MoveNext, not when the
            // method is called.
            if (!ValidateMasterKey())
                throw new ControlledFailureException(
                    "The master key that you provided did not match the master key of the CalvaDor that created this backup. Please check the master key and try again. Note that the master key is not the CalvaDor thumbprint, nor your API key. You can learn more about your master key here: http://g.octopushq.com/SaveMyMasterKey");

            // A linked source gives this pipeline its own token that still follows the master
            // cancellation.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(masterCancellationTokenSource.Token);

            var maxDegreesOfParallelism = 4;
            // SourceDocs is handed to the pipeline with the limit of four, and the loop below
            // consumes whatever the pipeline produces.
            var pipeline = Pipeline.Pipeline.Start<ImportedDocument>(SourceDocs(), maxDegreesOfParallelism, cts.Token);
            foreach (var doc in pipeline)
            {
                if (typeof (Lifecycle) == doc.DocumentType)
                    lifecycleSeen = true;

                yield return doc;
            }

            // Reached only if the caller enumerates to the end; a caller that stops early never
            // runs this check.
            if (!lifecycleSeen)
                throw new ControlledFailureException(
                    "This backup does not appear to be from an Octopus 2.6 server. Please upgrade the source server to the latest Octopus 2.6.x release, create a new backup, then import it.");
        }

        bool ValidateMasterKey()
        {
            // Opened read-only with shared read access, so other readers of the same file are not
            // blocked.
            using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var uri = new Uri("/masterkeycheck.txt", UriKind.Relative);
                // A backup without the check part is treated the same as a wrong key.
                if (!package.PartExists(uri))
                {
                    return false;
                }

                var part = package.GetPart(uri);
                // With the wrong key, decryption either yields different text or throws on bad
                // padding while the text is read, and both cases return false.
                using (var stream = encryption.ReadAsPlaintext(part.GetStream()))
                {
                    try
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                            return (reader.ReadToEnd() == "Works on my machine");
                    }
                    catch (CryptographicException)
                    {
                        // System.Security.Cryptography.CryptographicException:
                        // Padding is invalid and cannot be removed.
                        return false;
                    }
                }
            }
        }

        public IEnumerable<ImportedAttachment> ReadAttachments()
        {
            // Not an iterator, so the pipeline is started as soon as this method is called.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(masterCancellationTokenSource.Token);
            return Pipeline.Pipeline.Start<ImportedAttachment>(GetAttachments(), 4, cts.Token);
        }

        IEnumerable<ImportedAttachment> GetAttachments()
        {
            foreach (var jsonDocumentPart in ReadArrayProperty("Attachments"))
            {
                // Key becomes the attachment id, and Data is base64 text that is decoded and then
                // decrypted into the attachment bytes.
                var id = jsonDocumentPart.Value<string>("Key");
                var encryptedContent = jsonDocumentPart.Value<string>("Data");

                var importedAttachment = new ImportedAttachment(encryption.ToDecryptedBytes(new MemoryStream(Convert.FromBase64String(encryptedContent))), id);

                yield return importedAttachment;
            }
        }

        /// <summary>
        /// Streams the elements of one top-level array property from the backup's JSON part without
        /// loading the whole document, opening the package again on every call.
        /// </summary>
        IEnumerable<JObject> ReadArrayProperty(string propertyName)
        {
            using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var uri = new Uri("/smuggler.json", UriKind.Relative);
                var part = package.GetPart(uri);

                // The wrappers run decrypt, then gunzip, then parse, so the part is read as
                // compressed data that was then encrypted.
                using (var encryptedStream = part.GetStream())
                using (var plaintextStream = encryption.ReadAsPlaintext(encryptedStream))
                using (var gzip = new GZipStream(plaintextStream, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip))
                using (var json = new JsonTextReader(reader))
                {
                    // The outer loop finds an object, and the inner loop walks that object's
                    // property names.
                    while (json.Read())
                    {
                        if (json.TokenType != JsonToken.StartObject)
                            continue;

                        while (json.Read() && json.TokenType != JsonToken.EndObject)
                        {
                            // Example with propertyName Docs and content
                            // {"Docs":[{a},{b}],"Attachments":[...]}: the two Docs objects are
                            // yielded, then Skip passes over the whole Attachments value.
                            if (json.TokenType == JsonToken.PropertyName && (string) json.Value == propertyName)
                            {
                                // Moves from the property name onto the array's StartArray token.
                                json.Read();
                                while (json.Read() && json.TokenType != JsonToken.EndArray)
                                {
                                    // ReadFrom consumes the whole element and leaves the reader on
                                    // its last token, so the next Read lands on the next element
                                    // or on EndArray; elements that are not objects are read and
                                    // dropped.
                                    var token = JToken.ReadFrom(json);
                                    var document = token as JObject;
                                    if (document != null)
                                        yield return document;
                                }
                            }
                            // On a property name that does not match, Skip moves past its value;
                            // after a matched array the reader sits on EndArray, where Skip does
                            // not move.
                            json.Skip();
                        }
                        // The inner loop stops on the object's EndObject, which Skip leaves in
                        // place.
                        json.Skip();
                    }
                }
            }
        }

        /// <summary>
        /// This backup carries no script files, so ReadAllText below is never given a path to read
        /// and throws.
        /// </summary>
        public IEnumerable<string> GetScriptFiles()
        {
            return Enumerable.Empty<string>();
        }

        public string ReadAllText(string scriptFile)
        {
            throw new InvalidOperationException();
        }

        public IEnumerable<string> GetTaskLogLines()
        {
            using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var uri = new Uri("/activitylogs_complete.xml", UriKind.Relative);
                // The task log part is optional, and without it no lines are yielded.
                if (!package.PartExists(uri))
                    yield break;

                var part = package.GetPart(uri);

                using (var src = encryption.ReadAsPlaintext(part.GetStream()))
                using (var compress = new GZipStream(src, CompressionMode.Decompress))
                using (var reader = new StreamReader(compress, Encoding.UTF8))
                {
                    var count = 0;
                    string currentLine;
                    while ((currentLine = reader.ReadLine()) != null)
                    {
                        yield return currentLine;

                        // Progress is logged every 10000 lines of the single combined log stream.
                        if (++count%10000 == 0)
                        {
                            log.VerboseFormat("Reading log line {0}", count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Legacy variants match the single combined task log stream this format provides.
        /// </summary>
        public ITaskLogFileSplitter GetTaskLogFileSplitter(ImportContext context)
        {
            return new LegacyTaskLogFileSplitter(context);
        }

        public ITaskLogFormatConverter GetTaskLogFormatConverter(ImportContext context)
        {
            return new LegacyTaskLogFormatConverter(context);
        }

        /// <summary>
        /// Only cancels the pipelines; package streams are closed by their own using blocks when
        /// each enumeration finishes or is disposed.
        /// </summary>
        public void Dispose()
        {
            masterCancellationTokenSource.Cancel();
        }
    }
}
