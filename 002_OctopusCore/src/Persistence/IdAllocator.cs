/*
 * Allocates new document ids: it maps a document type to its table name, draws the next number for
 * that table from the key allocator, and turns the number into a typed key with KeyCreation.
 * Generic and Type-based overloads exist in async and obsolete blocking forms, and they follow the
 * same steps in the same order. A final overload builds a prefixed string id straight from a
 * caller-supplied table name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence
{
    public class IdAllocator : IIdAllocator
    {
        readonly IOctopusKeyAllocator keyAllocator;
        readonly ITableNameProvider tableNameProvider;

        public IdAllocator(IOctopusKeyAllocator keyAllocator, ITableNameProvider tableNameProvider)
        {
            this.keyAllocator = keyAllocator;
            this.tableNameProvider = tableNameProvider;
        }

        public async ValueTask<TKey> AllocateIdAsync<TDocument, TKey>(CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            // The support check runs first, so unsupported types fail before a number is drawn and
            // consume none.
            if (!KeyCreation.IsSupportedFor<TDocument>())
                throw new NotImplementedException("Key allocation is not supported for " + typeof(TDocument).Name);

            var tableName = tableNameProvider.GetTableNameFor<TDocument>();

            // Numbers are drawn for each table name, so document types that share a table also
            // share one sequence.
            var key = await keyAllocator.NextIdAsync(tableName, cancellationToken);
            return KeyCreation.CreateKeyFor<TDocument, TKey>(key, tableName);
        }

        /// <summary>
        /// Non-generic form for callers that only know the types at runtime; it returns the key
        /// boxed as object.
        /// </summary>
        public async ValueTask<object> AllocateIdAsync(Type documentType, Type keyType, CancellationToken cancellationToken)
        {
            if (!KeyCreation.IsSupportedFor(documentType))
                throw new NotImplementedException("Key allocation is not supported for " + documentType.Name);

            var tableName = tableNameProvider.GetTableNameFor(documentType);

            var key = await keyAllocator.NextIdAsync(tableName, cancellationToken);
            return KeyCreation.CreateKeyFor(documentType, keyType, key, tableName);
        }

        /// <summary>
        /// Blocks on the key allocator; it does the same as the async overload otherwise.
        /// </summary>
        [Obsolete("Convert your code to async, and then use the async overload")]
        public TKey AllocateId<TDocument, TKey>() where TDocument : class, IId<TKey>
        {
            if (!KeyCreation.IsSupportedFor<TDocument>())
                throw new NotImplementedException("Key allocation is not supported for " + typeof(TDocument).Name);

            var tableName = tableNameProvider.GetTableNameFor<TDocument>();

            var key = keyAllocator.NextId(tableName);
            return KeyCreation.CreateKeyFor<TDocument, TKey>(key, tableName);
        }

        [Obsolete("Convert your code to async, and then use the async overload")]
        public object AllocateId(Type documentType, Type keyType)
        {
            if (!KeyCreation.IsSupportedFor(documentType))
                throw new NotImplementedException("Key allocation is not supported for " + documentType.Name);

            var tableName = tableNameProvider.GetTableNameFor(documentType);

            var key = keyAllocator.NextId(tableName);
            return KeyCreation.CreateKeyFor(documentType, keyType, key, tableName);
        }

        /// <summary>
        /// No KeyCreation check is made and no document type is involved; if NextId returns 5 for
        /// prefix "Things", the result is "Things-5".
        /// </summary>
        public string AllocateId(string tableName, string idPrefix)
        {
            var key = keyAllocator.NextId(tableName);
            return $"{idPrefix}-{key}";
        }
    }
}
