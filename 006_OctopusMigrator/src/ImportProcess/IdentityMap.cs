/*
 * Keeps an in-memory list of Identity records that pair an id from the exported source with an id
 * in the destination database, and uses that list to rewrite references during import. Identities
 * come from three places: destination documents already in the database (keyed by the importer's
 * destination key), attachments, and source documents matched by key in MatchImportedDocument.
 * MatchImportedDocument either claims an existing identity or adds a new one whose id is allocated
 * or taken from a "$"-prefixed key. The Remap overloads look source ids up case-insensitively and
 * swap in destination ids, throwing when a required id is missing and returning null or dropping
 * entries when the id is optional. TranslateId rewrites owner-scoped ids, so the owners need
 * destination ids before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Octopus.Core.Model.Installation;
using Octopus.Migrator.ExportProcess;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess
{
    /// <summary>
    /// The identities list is the only mutable state; every lookup and add scans it in insertion
    /// order, so where several entries qualify, the earliest one wins.
    /// </summary>
    public class IdentityMap : IIdentityMap
    {
        /// <summary>
        /// Used only by the key-based AddDestinationDocument, to compute destination keys and build
        /// identities for existing documents.
        /// </summary>
        private readonly IRelationalTransaction transaction;
        /// <summary>
        /// A key starting with this prefix is used directly as the new id of an unmatched source
        /// document, instead of calling the allocator.
        /// </summary>
        public const string ToBeMatchedPrefix = "$";
        private readonly List<Identity> identities = new List<Identity>();
        private readonly ILogWithContext log = Log.Octopus();

        public IdentityMap(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        public IEnumerable<Identity> Identities { get { return identities; } }

        /// <summary>
        /// Rewrites the destination ids of identities whose source id starts with the given prefix,
        /// replacing the source owner id embedded in the id with the owner's destination id.
        /// If another identity already holds the resulting destination id, that identity takes over
        /// the source id and the translated identity is abandoned.
        /// </summary>
        public void TranslateId(string prefix)
        {
            // ToList takes a snapshot, so removing an abandoned identity inside the loop does not
            // break the enumeration.
            foreach (var i in Identities.Where(i => i.SourceId != null && i.SourceId.StartsWith(prefix)).ToList())
            {
                var newOwnerSourceId = i.SourceOwnerId ?? throw new ArgumentNullException("SourceOwnerId for " + i.SourceId + " not set");
                // This is an optional lookup, so an owner with no destination id returns null; the
                // identity is then flagged as unsatisfied and the import goes on.
                var existingNewOwner = Remap(newOwnerSourceId, true);
                if (existingNewOwner == null)
                {
                    i.DependenciesSatisfied = false;
                    log.Warn("  Did not satisfy dependencies for " + newOwnerSourceId + " on " + i.SourceId);
                    continue;
                }

                // For example, source id "Variables-Projects-1" with owner "Projects-1" mapped to
                // "Projects-7" becomes "Variables-Projects-7".
                var destinationId = Regex.Replace(i.SourceId, "-" + newOwnerSourceId, "-" + existingNewOwner,
                    RegexOptions.IgnoreCase);

                // The identity being translated is excluded, so one whose destination id already
                // equals the result is not treated as a collision.
                var existingDestinationIdentity = Identities.FirstOrDefault(i1 => i1 != i && i1.DestinationId == destinationId);

                  if (existingDestinationIdentity != null)
                {
                    log.VerboseFormat("  Taking over existing identity {0}", existingDestinationIdentity);
                    AssignSourceToIdentity(i.SourceId, existingDestinationIdentity);
                    log.VerboseFormat("  And abandoning {0}", i);
                    // The identity is only removed from the list; the loop keeps walking the
                    // snapshot taken above.
                    identities.Remove(i);
                    continue;
                }

                log.VerboseFormat("  Updating destinationId from {0} to {1}", i.DestinationId, destinationId);
                i.DestinationId = destinationId;
                log.VerboseFormat("  Translated {0} to {1}", i.SourceId, i.DestinationId);
            }
        }

        /// <summary>
        /// Requires exactly one identity whose type accepts the document type and whose source id
        /// matches exactly (case-sensitive, unlike Remap). Zero matches and several matches each
        /// throw.
        /// </summary>
        public Identity Lookup(ImportedDocument source)
        {
            var documentType = source.DocumentType;
            var sourceId = source.SourceId;
            // IsAssignableFrom lets an identity registered under a base type match a document of a
            // derived type.
            using var e = identities.Where(i => i.DocumentType.IsAssignableFrom(documentType) && i.SourceId == sourceId).GetEnumerator();
            if (!e.MoveNext())
                throw new ControlledFailureException(string.Format("Did not find {0} '{1}', likely a key collision error", source.DocumentType.Name, source.SourceId));
            var currentId = e.Current;
            // A second MoveNext is enough to detect a duplicate without materialising all matches.
            if (e.MoveNext())
                throw new Exception(string.Format("Found more than one source document {0} with the same ID '{1}', please fix it", source.DocumentType.Name, source.SourceId));
            return currentId;
        }

        /// <summary>
        /// Matches a source document to an identity by the importer's key and document type. An
        /// unmatched key creates and registers a new identity; a matched one is claimed for this
        /// source id, or a collision is reported in the context result.
        /// </summary>
        public Identity MatchImportedDocument(ImportContext context, IImporter importer, ImportedDocument source, Func<string> allocator)
        {
            var sourceOwnerAndKey = importer.GetKeyForSource(source, context);
            var documentType = source.DocumentType;
            var key = sourceOwnerAndKey.Key;
            using var matches = identities.Where(i => i.DocumentType.IsAssignableFrom(documentType) && i.Key == key).GetEnumerator();

            Identity identity;

            // empty list means this is a new document
            if (!matches.MoveNext())
            {
                // A "$"-prefixed key becomes the id itself; any other key gets an id from
                // Identity.GetIdFor, which receives this map and the allocator.
                var newId = key.StartsWith(ToBeMatchedPrefix, StringComparison.InvariantCultureIgnoreCase)
                    ? key
                    : Identity.GetIdFor(this, source, allocator);

                identity = Identity.ForUnmatchedSourceDocument(source, sourceOwnerAndKey, newId);
                identities.Add(identity);
                log.VerboseFormat("  Identify:Add {0}", identity);
            }
            else
            {
                // When several identities share the key, the first in list order is used and the
                // others are only logged.
                identity = matches.Current;

                if (matches.MoveNext())
                {
                    log.ErrorFormat("  Matched more than one key '{0}' in database for {1}", key.LimitWithEllipses(42), source.SourceId);
                }

                // Fails when another source document has already claimed this identity, so two
                // source documents with one key yield a single identity.
                if (AssignSourceToIdentity(source.SourceId, identity))
                {
                    var rename = identity.Name != source.Name ? " (now named '" + source.Name + "' was '" + identity.Name + "')" : "";

                    log.VerboseFormat("  Identify:Match {0} {1}", identity, rename);
                }
                else
                {
                    // NOTE: this check is somewhat unnecessary because we import test results.
                    // since test results are associated with a task & machine their key should be unique and this branch
                    // of code shouldn't be hit.
                    // however I left this code here in case we do something special for other types

                    context.Result.AddError(string.Format("Two source objects have same key '{0}' {1} {2}, only the first one will be imported", identity.Key, identity.SourceId, source.SourceId));
                    context.Result.AddExplanation("'Two source objects have the same key' typically happens when two artifacts or events wth the same name occur at exactly the same time. For the purposes of matching imported documents against existing documents Migrator needs a unique key but could not get one. This problem typically occurs in historical data and can safely be ignored.");
                }
            }

            return identity;
        }

        /// <summary>
        /// Claims an identity that has no source yet. Returns true if this same source id already
        /// owns it, so matching the same document twice is harmless, and false if a different
        /// source id does.
        /// </summary>
        static bool AssignSourceToIdentity(string sourceId, Identity identity)
        {
            if (identity.SourceId == null)
            {
                identity.SourceId = sourceId;
            }
            else if (identity.SourceId != sourceId)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers an existing destination document by its destination key, with no source id
        /// yet; MatchImportedDocument later assigns one. A null or empty key skips registration and
        /// returns null, with a warning for every type except License.
        /// </summary>
        public Identity AddDestinationDocument<T>(IImporter<T> importer, T model) where T : IId<object>
        {
            var name = model is Octopus.Data.Model.INamed hasName ? hasName.Name : null;
            var key = importer.GetKeyForDestination(transaction, model);
            if (string.IsNullOrEmpty(key))
            {
                if (typeof(T) != typeof(License))
                {
                    log.WarnFormat("  Did not add '{0}' (a {1}) to identity map because it has no key", model.Id, typeof(T).Name);
                }
                return null;
            }
            var identity = Identity.FromDestination(key, transaction, this, model.Id?.ToString(), typeof(T), name);
            identities.Add(identity);
            return identity;
        }

        /// <summary>
        /// Registers a known source-to-destination pairing directly, without computing a key.
        /// </summary>
        public Identity AddDestinationDocument<T>(string sourceId, T model) where T : IId<object>
        {
            var name = model is Octopus.Data.Model.INamed hasName ? hasName.Name : null;
            var identity = Identity.FromDestination(sourceId, model.Id?.ToString(), typeof(T), name);
            identities.Add(identity);
            return identity;
        }

        public void Remap(ReferenceCollection ids)
        {
            Remap(ids, false);
        }

        public int RemapOptional(ReferenceCollection ids)
        {
            return Remap(ids, true);
        }

        /// <summary>
        /// Returns the number of ids that had no destination. In required mode an unmapped id
        /// throws, so the count is only meaningful when optional is true. For example, {A, B, C}
        /// where A and B map to X and C is unknown becomes {X} and returns 1.
        /// </summary>
        int Remap(ReferenceCollection ids, bool optional)
        {
            var count = 0;

            var set = new HashSet<string>();
            foreach (var id in (HashSet<string>)ids)
            {
                var destinationId = Remap(id, optional);

                if(destinationId != null)
                    set.Add(destinationId);
                else
                    count++;
            }

            // The replacement set is built first and swapped in once, so the collection is not
            // changed while it is being enumerated.
            ids.ReplaceAll(set);
            return count;
        }

        /// <summary>
        /// A null id gives null; otherwise the destination id is wrapped in the same tiny type as
        /// the input.
        /// </summary>
        public TId Remap<TId>(TId id) where TId : TinyType<string> => Typed(id, Remap(id?.Value, false));

        public TId RemapOptional<TId>(TId id) where TId : TinyType<string> => Typed(id, Remap(id?.Value, true));

        public void Remap<TId>(ReferenceCollection<TId> ids) where TId : TinyType<string>
        {
            Remap(ids, false);
        }

        public int RemapOptional<TId>(ReferenceCollection<TId> ids) where TId : TinyType<string>
        {
            return Remap(ids, true);
        }

        // Same rules as the mutable collections: unmapped ids are dropped, duplicates collapse.
        public ReadOnlyReferenceCollection<TId> Remap<TId>(ReadOnlyReferenceCollection<TId> ids) where TId : TinyType<string>
        {
            // The remapping is done on a new mutable collection built from the read-only input,
            // and the result is wrapped read-only again.
            var remapped = new ReferenceCollection<TId>(ids);
            Remap(remapped, false);
            return new ReadOnlyReferenceCollection<TId>(remapped);
        }

        public ReadOnlyReferenceCollection<TId> RemapOptional<TId>(ReadOnlyReferenceCollection<TId> ids) where TId : TinyType<string>
        {
            var remapped = new ReferenceCollection<TId>(ids);
            Remap(remapped, true);
            return new ReadOnlyReferenceCollection<TId>(remapped);
        }

        public ReadOnlyReferenceCollection RemapOptional(ReadOnlyReferenceCollection ids)
        {
            var remapped = new ReferenceCollection(ids);
            Remap(remapped, true);
            return new ReadOnlyReferenceCollection(remapped);
        }

        // Ids kept in a plain list (the model's subscription filters) follow the same rules.
        public void Remap(List<string> ids)
        {
            var remapped = new ReferenceCollection(ids);
            Remap(remapped, false);
            // Clearing and refilling keeps the same list instance, so anything that holds this
            // list sees the remapped ids.
            ids.Clear();
            ids.AddRange(remapped);
        }

        // Same rules as the string collection: unmapped ids are dropped and counted.
        int Remap<TId>(ReferenceCollection<TId> ids, bool optional) where TId : TinyType<string>
        {
            var count = 0;
            var remapped = new List<TId>();
            foreach (var id in ids)
            {
                // Typed returns null for an unmapped optional id, which is counted instead of
                // kept.
                var destinationId = Typed(id, Remap(id.Value, optional));
                if (destinationId != null)
                    remapped.Add(destinationId);
                else
                    count++;
            }

            // Distinct, using TId's equality, collapses source ids that map to the same
            // destination.
            ids.ReplaceAll(remapped.Distinct());
            return count;
        }

        // The destination id in the tiny type of the source id; null stays null.
        static TId Typed<TId>(TId sourceId, string destinationId) where TId : TinyType<string>
        {
            // Uses the runtime type of sourceId so a subclass tiny type is preserved. sourceId is
            // only touched when destinationId is non-null, so a null input is fine.
            return destinationId == null ? null : (TId)TinyType<string>.Create(sourceId.GetType(), destinationId);
        }

        public string Remap(string id)
        {
            return Remap(id, false);
        }

        public string RemapOptional(string id)
        {
            return Remap(id, true);
        }

        /// <summary>
        /// Passes through unchanged any id that is unknown or has no destination id.
        /// </summary>
        public string RemapOrCurrent(string id)
        {
            var remapped = RemapOptional(id);
            return remapped ?? id;
        }

        /// <summary>
        /// A null id always gives null. An unknown source id throws MissingDependencyException, and
        /// a known one without a destination throws MissingDestinationException; optional mode
        /// returns null in both cases.
        /// </summary>
        string Remap(string id, bool optional)
        {
            if (id == null) return null;

            // equality is case insensitive, sometimes Octopus relies on this and produces IDs in upper case
            var identity = identities.FirstOrDefault(t => string.Equals(t.SourceId, id, StringComparison.OrdinalIgnoreCase));
            if (identity == null)
            {
                if (!optional)
                    throw new MissingDependencyException(id);
                return null;
            }

            // An identity can carry a source id and still have no destination, for example one
            // whose owner could not be translated.
            if (identity.DestinationId == null)
            {
                if (!optional)
                    throw new MissingDestinationException(identity);

                return null;
            }

            return identity.DestinationId;
        }

        /// <summary>
        /// Attachments are registered with both ids at once; no key matching is done for them.
        /// </summary>
        public void MapAttachment(string sourceId, Type type, string destinationId)
        {
            identities.Add(Identity.ForAttachment(type, sourceId, destinationId));
        }

        /// <summary>
        /// True only when an identity with exactly this destination id (case-sensitive, unlike
        /// Remap) also carries a non-empty source id, meaning the destination document was matched
        /// from the source.
        /// </summary>
        public bool ExitsInSource(string destinationId)
        {
            return !string.IsNullOrEmpty(destinationId)
                   && identities.Any(i => string.Equals(i.DestinationId, destinationId) && !string.IsNullOrEmpty(i.SourceId));
        }
    }
}
