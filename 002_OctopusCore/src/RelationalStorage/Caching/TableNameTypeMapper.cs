using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Octopus.Core.RelationalStorage.Caching;

/// <summary>
/// This is for mapping SQL table names to C sharp types and back again.
/// Usually the way we code our SQL scripts is to use the full table name if it is for a Space partitioned table.
/// But we sometimes specify types in our code like `System.Type deploymentType=typeof(Deployment);` when using FTC.
/// Before doing this work we didn't need anything mapping the types from the code to SQL and back again
/// because it wasn't something that we did. Altering the SQL scripts to be parameterized on Script Name and
/// then use the type name to lookup the table name could be a path forward. But, when I passed in a typeName
/// into scriptNameParameter we'd have to find out some how the expected schema as well. So a Type name or a schema alone
/// isn't enough information to be useful, we'd have to know both. We could do a lookup of CLR type name to SQL schema.
/// Before FTC was at the space level we had to filter by tenant_id in the SQL, now that it is at the space level
/// it isn't used anymore and wouldn't work unless we map it back.
/// Having a mapping from tableName (a lot of our SQL scripts/FTC provide this) back to type is basically what we need.
///
/// Build up from EF and DbTableGroupFullTableCache as SDK only scripts.
/// </summary>
internal class TableNameTypeMapper
{
    /// <summary>
    /// One table name can map to several CLR types, so each key holds a set of types.
    /// </summary>
    private readonly ConcurrentDictionary<(string schema, string tableName), ImmutableHashSet<Type>> map = new();

    public void Add(string schema, string tableName, Type t)
    {
        // Adding the same type twice leaves the set unchanged, because ImmutableHashSet ignores
        // duplicates.
        map.AddOrUpdate((schema, tableName), ImmutableHashSet.Create(t), (_, set) => set.Add(t));
    }

    public IReadOnlyCollection<Type> GetTypes(string schema, string tableName)
    {
        // An unknown schema and table pair throws KeyNotFoundException instead of returning an
        // empty set.
        return map[(schema, tableName)];
    }
}
