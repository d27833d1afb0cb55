/*
 * A contract that relates documents in the import source to documents in the destination and
 * rewrites id references to match. It remaps single string ids, typed ids and several collection
 * shapes. It also registers destination documents and attachment mappings, matches incoming
 * documents, and exposes the recorded identities.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Migrator.ImportProcess
{
    public interface IIdentityMap
    {
        string Remap(string id);
        /// <summary>
        /// The void overloads return nothing, so their result can only show through the collection
        /// passed in.
        /// </summary>
        void Remap(ReferenceCollection ids);
        string RemapOptional(string id);
        /// <summary>
        /// The collection forms of RemapOptional return an int or a new collection rather than
        /// void.
        /// </summary>
        int RemapOptional(ReferenceCollection ids);
        string RemapOrCurrent(string id);
        // Typed ids (tiny types over the string id) are remapped as their strings and keep their type.
        TId Remap<TId>(TId id) where TId : TinyType<string>;
        TId RemapOptional<TId>(TId id) where TId : TinyType<string>;
        void Remap<TId>(ReferenceCollection<TId> ids) where TId : TinyType<string>;
        int RemapOptional<TId>(ReferenceCollection<TId> ids) where TId : TinyType<string>;
        // Read-only collections (the model changes them through its Change methods) are remapped into a new collection.
        ReadOnlyReferenceCollection<TId> Remap<TId>(ReadOnlyReferenceCollection<TId> ids) where TId : TinyType<string>;
        ReadOnlyReferenceCollection<TId> RemapOptional<TId>(ReadOnlyReferenceCollection<TId> ids) where TId : TinyType<string>;
        ReadOnlyReferenceCollection RemapOptional(ReadOnlyReferenceCollection ids);
        void Remap(List<string> ids);
        void MapAttachment(string sourceId, Type type, string destinationId);
        /// <summary>
        /// Both overloads accept only models that implement IId&lt;object&gt;; one takes an
        /// importer and the other an explicit source id.
        /// </summary>
        Identity AddDestinationDocument<T>(IImporter<T> importer, T model) where T : IId<object>;
        Identity AddDestinationDocument<T>(string sourceId, T model) where T : IId<object>;
        Identity MatchImportedDocument(ImportContext context, IImporter importer, ImportedDocument source, Func<string> allocator);
        IEnumerable<Identity> Identities { get; }
        void TranslateId(string prefix);
        Identity Lookup(ImportedDocument source);
        bool ExitsInSource(string destinationId);
    }
}
