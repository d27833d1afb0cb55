/*
 * Hands out private deep copies of the lists held by another full-table cache. Each Get overload
 * asks the wrapped cache for its lists in one call, then copies every list by writing it to BSON
 * in memory and reading it back with the relational store's serializer settings. The returned
 * objects are new instances, so callers can change them without touching the objects the wrapped
 * cache keeps. The serializer is built once in the constructor and shared by every call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Nevermore.Mapping;
using Octopus.Core.Model.Environments;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class CloningFullTableCache : IFullTableCache
    {
        /// <summary>
        /// The only source of data; this class stores nothing itself, and each Get call reaches
        /// this cache exactly once.
        /// </summary>
        readonly IFullTableCache masterCache;
        readonly JsonSerializer serializer;

        public CloningFullTableCache(IFullTableCache masterCache)
        {
            this.masterCache = masterCache;
            // The settings take NoEncryption, whose methods all hand back their input, so anything
            // the settings pass through the master-key interface comes back as it went in.
            this.serializer = JsonSerializer.Create(
                RelationalStoreFactory.CreateJsonSerializerSettings(new RelationalMappings(),
                    new NoEncryption()));
        }

        /// <summary>
        /// Returns the wrapped cache's read-only view as it is, so lists read through that view are
        /// not copied.
        /// </summary>
        public IFullTableCache ForReadingOnly => masterCache.ForReadingOnly;

        public IReadOnlyList<T> Get<T>(IOctopusQueryExecutor trn, Func<T, bool> filter = null)
            where T : class, ICanBeFullTableCached
        {
            // The wrapped cache is asked without a filter, so the whole table is copied first and
            // the filter then runs on the copies; with a filter the result is a new array of only
            // the matching copies.
            var list = Clone(masterCache.Get<T>(trn));
            if (filter != null) list = list.Where(filter).ToArray();

            return list;
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>) Get<T1, T2>(IOctopusQueryExecutor trn)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
        {
            (var uncloned1, var uncloned2) = masterCache.Get<T1, T2>(trn);
            // One fetch from the wrapped cache covers both types, and each list is then copied by
            // its own serialization round trip; the larger overloads follow the same pattern.
            return (Clone(uncloned1), Clone(uncloned2));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>) Get<T1, T2, T3>(IOctopusQueryExecutor trn)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
        {
            (var uncloned1, var uncloned2, var uncloned3) = masterCache.Get<T1, T2, T3>(trn);
            return (Clone(uncloned1), Clone(uncloned2), Clone(uncloned3));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>)
            Get<T1, T2, T3, T4>(IOctopusQueryExecutor trn)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
        {
            (var uncloned1, var uncloned2, var uncloned3, var uncloned4) = masterCache.Get<T1, T2, T3, T4>(trn);
            return (Clone(uncloned1), Clone(uncloned2), Clone(uncloned3), Clone(uncloned4));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>, IReadOnlyList<T5>)
            Get<T1, T2, T3, T4, T5>(IOctopusQueryExecutor trn)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
            where T5 : class, ICanBeFullTableCached
        {
            (var uncloned1, var uncloned2, var uncloned3, var uncloned4, var uncloned5) =
                masterCache.Get<T1, T2, T3, T4, T5>(trn);
            return (Clone(uncloned1), Clone(uncloned2), Clone(uncloned3), Clone(uncloned4), Clone(uncloned5));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>, IReadOnlyList<T5>,
                IReadOnlyList<T6>)
            Get<T1, T2, T3, T4, T5, T6>(IOctopusQueryExecutor trn)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
            where T5 : class, ICanBeFullTableCached
            where T6 : class, ICanBeFullTableCached
        {
            (var uncloned1, var uncloned2, var uncloned3, var uncloned4, var uncloned5, var uncloned6) =
                masterCache.Get<T1, T2, T3, T4, T5, T6>(trn);
            return (Clone(uncloned1), Clone(uncloned2), Clone(uncloned3), Clone(uncloned4), Clone(uncloned5),
                Clone(uncloned6));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>, IReadOnlyList<T5>,
                IReadOnlyList<T6>, IReadOnlyList<T7>)
            Get<T1, T2, T3, T4, T5, T6, T7>(IOctopusQueryExecutor trn)
            where T1 : class, ICanBeFullTableCached
            where T2 : class, ICanBeFullTableCached
            where T3 : class, ICanBeFullTableCached
            where T4 : class, ICanBeFullTableCached
            where T5 : class, ICanBeFullTableCached
            where T6 : class, ICanBeFullTableCached
            where T7 : class, ICanBeFullTableCached
        {
            (var uncloned1, var uncloned2, var uncloned3, var uncloned4, var uncloned5, var uncloned6, var uncloned7) =
                masterCache.Get<T1, T2, T3, T4, T5, T6, T7>(trn);
            return (Clone(uncloned1), Clone(uncloned2), Clone(uncloned3), Clone(uncloned4), Clone(uncloned5),
                Clone(uncloned6), Clone(uncloned7));
        }

        /// <summary>
        /// Copies a list by serializing it to BSON and deserializing the bytes back. For a two-item
        /// list, the stream holds one document with entries "0" and "1", which is read back as a
        /// new two-item list of fresh objects; an empty list comes back as an empty list.
        /// </summary>
        IReadOnlyList<T> Clone<T>(IReadOnlyList<T> uncloned)
        {
            using (var memoryStream = new MemoryStream())
            using (var bsonDataWriter = new BsonDataWriter(memoryStream))
            {
                serializer.Serialize(bsonDataWriter, uncloned);

                // The writer leaves the position at the end of the data, so the stream is rewound
                // for the reader to start at the first byte.
                memoryStream.Seek(0, SeekOrigin.Begin);

                using (var bsonDataReader = new BsonDataReader(memoryStream))
                {
                    // A BSON root value is always a document, and this flag makes the reader treat
                    // that root as an array so it can become a list again.
                    bsonDataReader.ReadRootValueAsArray = true;
                    return serializer.Deserialize<IReadOnlyList<T>>(bsonDataReader);
                }
            }
        }
        
        /// <summary>
        /// Pass-through implementation of the master-key interface, used only to build the
        /// serializer settings here.
        /// </summary>
        public class NoEncryption : IMasterKeyEncryption
        {
            public EncryptedBytes ToCiphertext(byte[] plaintext)
            {
                // The plaintext is stored unchanged as the ciphertext, paired with an empty second
                // byte array.
                return new EncryptedBytes(plaintext, new byte[0]); 
            }

            public byte[] ToPlaintext(EncryptedBytes encrypted)
            {
                // Returns the stored ciphertext, which ToCiphertext filled with the original
                // plaintext, so the round trip yields the same bytes.
                return encrypted.Ciphertext; 
            }

            public Stream ReadAsCiphertext(Stream plaintext)
            {
                // Each stream method returns the stream it was given, with no wrapping.
                return plaintext;    
            }

            public Stream ReadAsPlaintext(Stream ciphertext)
            {
                return ciphertext;   
            }

            public Stream WriteCiphertextTo(Stream stream)
            {
                return stream;   
            }
        }
    }
}
