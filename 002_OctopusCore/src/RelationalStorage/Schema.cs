/*
 * Builds a text fingerprint of the database schema and compares it against an approved copy. Query
 * returns one string per schema fact: the collation's case sensitivity, columns, foreign keys,
 * indexes and triggers. GetCurrentSchema runs Query and collects the rows into a set.
 * GetExpectedSchema reads the same kind of lines from the embedded "Schema.approved.txt" resource.
 * Because both are sets, callers can compare them without caring about order or duplicate rows.
 * GetDatabaseCollation separately reads the raw collation name.
 */
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.RelationalStorage;

public class Schema : ISchema
{
    /// <summary>
    /// The first row is "CollationCaseSensitivity CI" when the collation name contains _CI_,
    /// otherwise "...CS". Column rows cover objects of type U, V and IX as "type
    /// schema.object.column type(max_length/precision/scale) NULL|NOT NULL", for example
    /// "USER_TABLE dbo.Foo.Id int(4/10/0) NOT NULL". FK rows give "parent-&gt;referenced" column
    /// pairs. Two IDX row kinds cover named indexes on user tables. Trigger rows put the parent
    /// object before the trigger name. The sys schema and sysdiagrams are skipped where filtered,
    /// and any NULL part becomes "&lt;null&gt;".
    /// </summary>
    const string Query = @"SELECT 'CollationCaseSensitivity ' + CASE WHEN Cast(DATABASEPROPERTYEX(DB_NAME(), 'Collation') as varchar) LIKE '%_CI_%' THEN 'CI' ELSE 'CS' END
UNION ALL
SELECT IsNull(o.[type_desc] COLLATE DATABASE_DEFAULT, '<null>') + ' ' + IsNull(s.name, '<null>') + '.' + IsNull(o.name, '<null>') + '.' + IsNull(c.name, '<null>') + ' ' + IsNull(t.name, '<null>') + '(' + Cast(c.max_length as varchar(10)) + '/' + Cast(c.[precision] as varchar(10))+ '/' + Cast(c.scale as varchar(10)) + ') ' + CASE WHEN c.[is_nullable] = 1 THEN 'NULL' ELSE 'NOT NULL' END
FROM sys.objects o
	INNER JOIN sys.schemas s on o.schema_id = s.schema_id
	INNER JOIN sys.columns c ON o.object_id = c.object_id
	INNER JOIN sys.types t on c.user_type_id = t.user_type_id
WHERE o.[type] in ('U', 'V', 'IX')
	AND s.name <> 'sys'
    AND o.name <> 'sysdiagrams'
UNION ALL
SELECT 'FK ' + IsNull(s.name, '<null>') + '.' + IsNull(f.name, '<null>') + ' ' + IsNull(pc.name, '<null>') + '->' + IsNull(rc.name, '<null>')
FROM sys.foreign_keys  f
	INNER JOIN sys.schemas s on f.schema_id = s.schema_id
	INNER JOIN sys.foreign_key_columns fc on f.object_id = fc.constraint_object_id
	INNER JOIN sys.all_columns pc on fc.parent_object_id = pc.object_id AND pc.column_id = fc.parent_column_id
	INNER JOIN sys.all_columns rc on fc.referenced_object_id = rc.object_id AND rc.column_id = fc.referenced_column_id
WHERE s.name <> 'sys'
UNION ALL
SELECT 'IDX ' + IsNull(s.name, '<null>') + '.' + i.name + ' ' + IsNull(i.type_desc COLLATE DATABASE_DEFAULT, '<null>') + ' ' + cast(i.is_unique_constraint as char(1))
FROM sys.indexes i
	INNER JOIN sys.objects o on i.object_id = o.object_id
	INNER JOIN sys.schemas s on o.schema_id = s.schema_id
WHERE o.[type] = 'U'
	AND i.name is not null
	AND s.name <> 'sys'
    AND o.name <> 'sysdiagrams'
UNION ALL
SELECT 'IDX ' + IsNull(s.name, '<null>') + '.' + IsNull(i.name, '<null>') + ' ' + IsNull(c.name, '<null>')
FROM sys.indexes i
	INNER JOIN sys.objects o on i.object_id = o.object_id
	INNER JOIN sys.schemas s on o.schema_id = s.schema_id
	INNER JOIN sys.index_columns ic on ic.object_id = i.object_id AND ic.index_id = i.index_id
	INNER JOIN sys.all_columns c on ic.object_id = c.object_id AND ic.column_id = c.column_id
WHERE o.[type] = 'U'
	AND s.name <> 'sys'
    AND o.name <> 'sysdiagrams'
UNION ALL
SELECT IsNull(o.[type_desc] COLLATE DATABASE_DEFAULT, '<null>') + ' ' + IsNull(s.name, '<null>') + '.' + IsNull(c.name, '<null>') + '.' + IsNull(o.name, '<null>')
FROM sys.objects o
	INNER JOIN sys.schemas s on o.schema_id = s.schema_id
	INNER JOIN sys.objects c ON o.parent_object_id = c.object_id
WHERE o.[type] = 'TR'
ORDER BY 1";
    const string CollationQuery = @"SELECT DATABASEPROPERTYEX(DB_NAME(), 'Collation')";

    public HashSet<string> GetCurrentSchema(OctopusDbContext dbContext)
    {
        var results = new HashSet<string>();
        dbContext.Database.ExecuteReader(Query, dr =>
        {
            while (dr.Read())
                results.Add(dr[0] == DBNull.Value ? "<null>" : (dr[0] as string)?.Trim());
        });
        return results;
    }

    public HashSet<string> GetExpectedSchema()
    {
        // TrimEnd stops a trailing newline from producing an empty last entry. Trimming each line
        // strips the '\r' left by CRLF files after splitting on '\n'. Lines starting with '#' are
        // treated as comments and dropped.
        return new HashSet<string>(Extensions.ResourceReader.Read<Schema>("Schema.approved.txt").TrimEnd().Split(new[] { '\n' })
            .Select(l => l.Trim())
            .Where(l => !l.StartsWith("#")));
    }

    public string GetDatabaseCollation(OctopusDbContext dbContext)
    {
        var collation = string.Empty;
        dbContext.Database.ExecuteReader(CollationQuery, dr =>
        {
            // If the query returns no row, the result stays string.Empty. If the value is DBNull,
            // the `as` cast yields null.
            if (dr.Read()) collation = (dr[0] as string)?.Trim();
        });

        return collation;
    }
}
