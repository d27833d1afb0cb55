/*
 * Pages through raw JSON documents whose keys start with a type prefix. It applies a
 * caller-supplied mutation to each one and saves each page in its own fresh session.
 */
using System;
using System.Linq;
using Octopus.Platform.Diagnostics;
using Raven.Client;
using Raven.Json.Linq;

namespace CalvaDor.Storage.Initialization
{
    //enables a mechanism to iterate a set of 128 documents at a time
    public static class MigrationExtensions
    {
        public static int MigrateAll(this IDocumentStore store, string typePrefix, Action<RavenJObject> migrator, ILog log = null)
        {
            log = log ?? Log.Octopus();
            // Keys use "-" as the separator, so the type prefix "Projects" matches keys such as
            // "Projects-1".
            var prefix = typePrefix + "-";

            var page = 0;

            while (true)
            {
                RavenJObject[] documents;
                using (var session = store.SafeOpenSession())
                {
                    documents = session.Advanced.LoadStartingWith<RavenJObject>(prefix, start: page, pageSize: 128);
                    if (documents.Length == 0) break;

                    var documentsWithKeys = documents.Where(d =>
                                                                {
                                                                    var documentKey = session.Advanced.GetDocumentId(d);
                                                                    // A returned document whose key lacks the prefix is
                                                                    // logged and skipped rather than migrated.
                                                                    if (documentKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;

                                                                    log.Warn("When loading by prefix: '" + prefix + "' the following non-matching item was returned: " + documentKey);

                                                                    return false;
                                                                });

                    foreach (var document in documentsWithKeys)
                    {
                        migrator(document);
                    }
                    session.SaveChanges();
                    // The offset advances by every document loaded, skipped ones included. The
                    // next page therefore starts after them, and the return value counts documents
                    // loaded, not documents migrated.
                    page += documents.Length;
                }
            }

            return page;
        }
    }
}
