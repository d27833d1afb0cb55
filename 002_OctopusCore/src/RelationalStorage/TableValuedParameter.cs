/*
 * Packs a sequence of ids into a table-valued parameter of SQL type ParameterList and adds it to
 * CommandParameterValues under a given name. Each id becomes one row with a single ParameterValue
 * column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient.Server;

namespace Octopus.Core.RelationalStorage
{
    public record TableValuedParameter(string TypeName, IReadOnlyCollection<SqlDataRecord> DataRecords) { }

    public static class TableValuedParameterExtensionMethods
    {
        const string TypeName = "ParameterList";

        public static CommandParameterValues AddIdTable<T>(this CommandParameterValues values, string name, IEnumerable<T> ids)
        {
            // An empty name is rejected along with null, both as ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            values.Add(name, CreateParameter(ids));
            return values;
        }

        static readonly SqlMetaData ColumnMetadata = new("ParameterValue", SqlDbType.NVarChar, 300);

        static TableValuedParameter CreateParameter<T>(IEnumerable<T> ids)
        {
            // Enumerates ids once; an empty sequence yields a parameter with no records rather
            // than null.
            var enumerated = ids.ToList();
            if (enumerated.Count == 0)
            {
                return new TableValuedParameter(TypeName, Array.Empty<SqlDataRecord>());
            }

            // Each id is stored as its ToString text, so ids 5 and 7 give rows "5" and "7".
            var elements = enumerated.Select(v =>
            {
                var record = new SqlDataRecord(new[] { ColumnMetadata });
                record.SetString(0, v.ToString());
                return record;
            }).ToList();

            return new TableValuedParameter(TypeName, elements);
        }
    }
}
