/*
 * Reads one index's definition from SQL Server catalog views in two queries, one for the index row
 * and one for its key columns. Each row is mapped onto Index or KeyColumn by reflection. Both
 * queries share the schema and index-name parameters. The second query's callback adds to the
 * Index the first one produced, so the order of the calls matters.
 */
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Octopus.Core.RelationalStorage.Indexes
{
    /// <summary>
    /// Loads SQL Server index information using the sys.indexes database table.
    /// See: https://msdn.microsoft.com/en-us/library/ms173760(v=sql.120).aspx
    /// </summary>
    public class IndexLoader
    {
        /// <summary>
        /// Each column alias matches an Index property name, since FillFromData looks values up by
        /// property name; sys.stats is joined on stats_id = index_id to get the no_recompute flag.
        /// </summary>
        private const string SelectIndexQuery = @"SELECT I.name AS Name,
	I.is_unique AS IsUnique,
	I.type_desc AS TypeDescription,
	Schema_name(T.Schema_id) AS TableSchema,
	T.name AS TableName,
	I.is_padded AS IsPadded,
	ST.no_recompute AS StatisticsNoRecompute,
	I.allow_row_locks AS AllowRowLocks,
	I.allow_page_locks AS AllowPageLocks,
	I.fill_factor AS IndexFillFactor,
	I.ignore_dup_key AS IgnoreDupeKey
FROM sys.indexes I
JOIN sys.tables T ON I.object_id = T.object_id
JOIN sys.stats ST ON ST.object_id = I.object_id AND ST.stats_id = I.index_id
JOIN sys.objects O ON I.object_id = O.object_id
JOIN sys.schemas S ON O.schema_id = S.schema_id
WHERE S.name = @schema and I.name = @name
ORDER BY Schema_name(T.Schema_id), t.Name, I.name";

        /// <summary>
        /// Included columns are filtered out and rows come in key_ordinal order, so KeyColumns
        /// holds only key columns, in key position order.
        /// </summary>
        private const string SelectKeyColumnsQuery = @"SELECT C.name AS Name, IC.is_descending_key AS IsDescending
FROM sys.indexes I
JOIN sys.index_columns IC
ON I.index_id = IC.index_id
AND I.object_id = IC.object_id
INNER JOIN sys.columns C
ON IC.object_id = C.object_id
AND C.column_id = IC.column_id
AND IC.is_included_column = 0
INNER JOIN sys.objects O ON I.object_id = O.object_id
INNER JOIN sys.schemas S ON O.schema_id = S.schema_id
WHERE S.name = @schema and I.name = @name
ORDER BY IC.key_ordinal";
        private readonly IRawSqlQueryExecutor queryExecutor;

        public IndexLoader(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public Index Load(string schema, string indexName)
        {
            Index index = null;

            // The keys bind to @schema and @name in both queries.
            var queryParameters = new Dictionary<string, object?>
            {
                { "schema", schema },
                { "name", indexName }
            };
            queryExecutor.ExecuteReader(SelectIndexQuery,
                dr =>
                {
                    // Only the first row is read and mapped.
                    dr.Read();
                    index = GetIndexFromDataRecord(dr);
                },
                queryParameters);

            queryExecutor.ExecuteReader(SelectKeyColumnsQuery,
                dr =>
                {
                    while (dr.Read())
                    {
                        var column = GetKeyColumnFromDataRecord(dr);
                        // Assumes the first query produced an index. The columns are added in key
                        // order.
                        index.KeyColumns.Add(column);
                    }
                },
                queryParameters);

            // Thrown when the first query's callback left no Index.
            if (index == null)
            {
                throw new Exception("Could not load index " + indexName);
            }

            return index;
        }

        /// <summary>
        /// Maps the current row using Index's ordered properties, which exclude KeyColumns.
        /// </summary>
        static Index GetIndexFromDataRecord(IDataRecord dr)
        {
            var index = new Index();
            var properties = index.OrderedSerializableProperties();
            return FillFromData(dr, index, properties);
        }

        static KeyColumn GetKeyColumnFromDataRecord(IDataRecord dr)
        {
            var column = new KeyColumn();
            var properties = column.OrderedSerializableProperties();
            return FillFromData(dr, column, properties);
        }

        /// <summary>
        /// Copies each listed property from the same-named column of the current row, so column
        /// IsUnique goes into Index.IsUnique; values are assigned as returned, with no conversion.
        /// </summary>
        static T FillFromData<T>(IDataRecord source, T destination, IEnumerable<PropertyInfo> properties)
        {
            foreach (var property in properties)
            {
                var value = source[property.Name];
                property.SetValue(destination, value);
            }

            return destination;
        }
    }
}
