/*
 * Loads legacy documents from the source RavenDB store in pages, maps each one into a destination
 * document and records the source-to-destination ID pair in the shared identityMap. ImportSimple
 * and ImportComplex drive this through LoadAll, then either store a new document or match one that
 * already exists in the destination. Map and MapAll translate references only for documents
 * already recorded in identityMap, so referenced types have to be imported before the types that
 * point at them. ImportTheRavenBackup fills the source store from a backup file, so it has to run
 * before any loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model;
using Raven.Abstractions.Linq;
using Raven.Abstractions.Smuggler;
using Raven.Client;
using Raven.Client.UniqueConstraints;
using Raven.Database.Smuggler;
using Raven.Json.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        /// <summary>
        /// Converts the dynamic list to a RavenJArray, takes the first entry whose Name equals
        /// variableName and returns its StringValue object through StringValue; returns null when
        /// no entry matches or the match has no StringValue.
        /// </summary>
        private string ReadCustomVariable(dynamic customVars, string variableName)
        {
            var stringValue = ((RavenJArray) RavenJToken.FromObject(customVars))
                .Values<RavenJObject>()
                .FirstOrDefault(i => i.Value<string>("Name") == variableName)
                ?.Value<RavenJObject>("StringValue");
            if (stringValue == null)
                return null;

            return StringValue(new DynamicJsonObject(stringValue));
        }

        private string Map(string sourceId, string defaultValue = null)
        {
            // A null source ID quietly falls back to defaultValue, while an unknown ID below also
            // logs a warning.
            if (sourceId == null)
                return defaultValue;

            if (!identityMap.ContainsKey(sourceId))
            {
                log.WarnFormat("Unknown source ID: {0}", sourceId);
                return defaultValue;
            }

            return identityMap[sourceId].DestinationId;
        }

        /// <summary>
        /// Unknown IDs are skipped with a warning, so the result can be shorter than the input,
        /// e.g. three source IDs with one unknown give two destination IDs.
        /// </summary>
        private IEnumerable<string> MapAll(IEnumerable<string> sourceIds)
        {
            if (sourceIds == null)
                return new string[] { };

            List<string> results = new List<string>();
            foreach (var sourceId in sourceIds)
            {
                if (!identityMap.ContainsKey(sourceId))
                {
                    log.WarnFormat("Unknown source ID: {0}", sourceId);
                    continue;
                }

                results.Add(identityMap[sourceId].DestinationId);
            }

            return results;
        }

        void ImportSimple<TDest>(string prefix, Func<dynamic, TDest> map, Expression<Func<TDest, object>> uniqueFieldSelector = null, Func<dynamic, object> uniqueSourceFieldSelector = null)
            where TDest : class, IDocument
        {
            ImportComplex(prefix, (source, session) =>
            {
                var destination = (IDocument) map(source.BodyDynamic);
                // Returning null from map skips the source document without adding any identityMap
                // entry.
                if (destination == null)
                    return;

                StoreMappedDocument(session, destination, source);
            }, uniqueFieldSelector, uniqueSourceFieldSelector);
        }

        /// <summary>
        /// Each page from LoadAll is processed in one session and saved once. When
        /// uniqueFieldSelector is set, uniqueSourceFieldSelector must also be set, because it is
        /// invoked to get the value to look up.
        /// </summary>
        void ImportComplex<TDest>(string prefix, Action<Document, IDocumentSession> map, Expression<Func<TDest, object>> uniqueFieldSelector = null, Func<dynamic, object> uniqueSourceFieldSelector = null)
            where TDest : class, IDocument
        {
            LoadAll(prefix, batch =>
            {
                try
                {
                    using (var session = destinationStore.SafeOpenSession())
                    {
                        foreach (var source in batch)
                        {
                            if (uniqueFieldSelector != null)
                            {
                                using (var otherSession = destinationStore.SafeOpenSession())
                                {
                                    // Looks up an existing destination document by unique
                                    // constraint in a separate session; on a hit the source is
                                    // mapped to that document and the map callback is not called.
                                    var existing = otherSession.LoadByUniqueConstraint(uniqueFieldSelector, (object) uniqueSourceFieldSelector(source.BodyDynamic));
                                    if (existing != null)
                                    {
                                        MatchExistingDocument(existing, source);
                                        continue;
                                    }
                                }
                            }

                            map(source, session);
                        }

                        // Everything that map stored for the whole page is persisted here in a
                        // single save.
                        session.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // Wraps any failure with the destination type name and keeps the original as
                    // the inner exception.
                    throw new Exception("An error occurred when trying to import a batch of items of type " + typeof (TDest).Name + ": " + ex.Message, ex);
                }
            });
        }

        void MatchExistingDocument(IDocument destination, Document source)
        {
            Log.Octopus().InfoFormat("Matched: {0} (source ID: {1}, destination ID: {2})", destination.Name, source.Reference.SourceId, destination.Id);

            source.Reference.DestinationId = destination.Id;
            identityMap.Add(source.Reference.SourceId, source.Reference);
        }

        void StoreMappedDocument(IDocumentSession session, IDocument destination, Document source)
        {
            StoreMappedDocument(session, destination, null, source);
        }

        void StoreMappedDocument(IDocumentSession session, IDocument destination, string destinationId, Document source)
        {
            // Stores only documents the session does not already hold with an ID, so a document
            // stored earlier by the map callback keeps its ID. Otherwise the explicit
            // destinationId is used when given, and the session assigns one when it is not.
            if (string.IsNullOrWhiteSpace(session.Advanced.GetDocumentId(destination)))
            {
                if (destinationId != null)
                {
                    session.Store(destination, destinationId);
                }
                else
                {
                    session.Store(destination);
                }
            }

            // destination.Id is read after Store, so it holds the ID the session assigned.
            Log.Octopus().InfoFormat("Stored: {0} (source ID: {1}, destination ID: {2})", destination.Name, source.Reference.SourceId, destination.Id);

            source.Reference.DestinationId = destination.Id;
            identityMap.Add(source.Reference.SourceId, source.Reference);
            // Counts stored documents only; matched documents are not counted.
            totalImportedEntities++;
        }

        public Document Load(string id)
        {
            using (var session = sourceStore.SafeOpenSession())
            {
                return AsDocument(session.Load<RavenJObject>(id), session);
            }
        }

        public void LoadAll(string prefix, System.Action<List<Document>> paginator)
        {
            // skip advances by the raw page length, including items that were filtered out. For
            // example, 300 matching documents give pages of 128, 128 and 44, and the fourth
            // request at skip 300 comes back empty and ends the loop.
            int skip = 0;
            while (true)
            {
                RavenJObject[] batch;
                using (var session = sourceStore.SafeOpenSession())
                {
                    // include paging
                    batch = session.Advanced.LoadStartingWith<RavenJObject>(prefix + "-", start: skip, pageSize: 128);
                    if (batch.Length == 0)
                        break;
                    var documents = batch.Where(d =>
                        {
                            var id = session.Advanced.GetDocumentId(d);
                            // The prefix check ignores case, and any returned ID outside the
                            // prefix is logged and dropped from the page.
                            if (!id.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase))
                            {
                                log.Warn("When loading by prefix: '" + prefix + "-' the following non-matching item was returned: " + id);
                                return false;
                            }
                            return true;
                        })
                        .Select(d => AsDocument(d, session))
                        .ToList();
                    // The paginator runs while this session is still open, and the Documents it
                    // receives were built with this session.
                    paginator(documents);
                    skip += batch.Length;
                }
            }
        }

        private static Document AsDocument(RavenJObject loaded, IDocumentSession session)
        {
            // A missing document becomes a null Document instead of a wrapper.
            if (loaded == null)
                return null;

            return new Document(new DocumentReference(session, loaded), loaded);
        }

        void ImportTheRavenBackup(string ravenDbBackup)
        {
            // Create the options for the smuggler.
            var options = new SmugglerOptions
            {
                OperateOnTypes = ItemType.Documents | ItemType.Attachments,
                Timeout = (int)TimeSpan.FromHours(1).TotalMilliseconds
            };

            // Ditch the encryption key as we're using the embedded server and don't need that.
            if (options.Filters == null)
                options.Filters = new List<FilterSetting>();
            options.Filters.Add(new FilterSetting
            {
                Path = "@metadata.@id",
                Values = new List<string> { "Raven/Encryption/Verification" }
            });

            // Create a dump and import the backup
            var dataDump = new DataDumper(sourceStore.DocumentDatabase, options);

            // Configure a way to log the status
            dataDump.Progress = p => log.Info(p);

            // Limits the transfer to documents and attachments, with a one-hour timeout, and adds
            // a filter on the metadata ID for the encryption verification document.
            log.Info("Importing RavenDB backup from: " + ravenDbBackup);

            using (var stream = fileSystem.OpenFile(ravenDbBackup, FileAccess.Read, FileShare.Read))
            {
                // Waits on the import synchronously, so the method returns only after the whole
                // stream has been processed, and a failure surfaces from Wait.
                dataDump.ImportData(stream, options).Wait();
            }
        }
    }
}
