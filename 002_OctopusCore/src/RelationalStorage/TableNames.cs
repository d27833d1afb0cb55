/*
 * Finds the table name for a model type by locating a concrete DocumentMap<TModel> in the assembly
 * that contains User and instantiating it. The answer is cached per type in a static concurrent
 * dictionary shared by all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Nevermore.Mapping;
using Octopus.Core.Model.Users;

namespace Octopus.Core.RelationalStorage
{
    public class TableNames
    {
        static readonly ConcurrentDictionary<Type, string> TypeTableNames = new ConcurrentDictionary<Type, string>();

        public static string TableName<TModel>()
        {
            var type = typeof(TModel);
            // ContainsKey and the indexer are two separate lookups, so concurrent callers may both
            // miss and compute the name; the last write stores the same value.
            if (TypeTableNames.ContainsKey(type))
                return TypeTableNames[type];

            var documentMapAbstractType = typeof(DocumentMap<>).MakeGenericType(typeof(TModel));

            var documentMapType =
                typeof(User)
                    .Assembly.GetTypes()
                    .FirstOrDefault(t => documentMapAbstractType.IsAssignableFrom(t) && !t.IsAbstract);

            // Nothing is cached on failure, so every later call for that type repeats the assembly
            // scan and throws again.
            if (documentMapType == null)
                throw new Exception($"Could not find DocumentMap for type {type}");

            var instance = (DocumentMap) Activator.CreateInstance(documentMapType);
            var tableName = instance.TableName;
            TypeTableNames[type] = tableName;
            return tableName;
        }
    }
}
