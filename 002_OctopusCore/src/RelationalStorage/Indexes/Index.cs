/*
 * Holds one SQL Server index's settings and key columns, as filled by IndexLoader and scripted by
 * the extension methods.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.RelationalStorage.Indexes
{
    public class Index
    {
        /// <summary>
        /// Each [Order] property is filled from the query column of the same name, in declaration
        /// order.
        /// </summary>
        [Order] public string Name { get; set; }
        [Order] public bool IsUnique { get; set; }
        [Order] public string TypeDescription { get; set; }
        [Order] public string TableSchema { get; set; }
        [Order] public string TableName { get; set; }
        [Order] public bool IsPadded { get; set; }
        [Order] public bool StatisticsNoRecompute { get; set; }
        [Order] public bool AllowRowLocks { get; set; }
        [Order] public bool AllowPageLocks { get; set; }
        [Order] public byte IndexFillFactor { get; set; }
        [Order] public bool IgnoreDupeKey { get; set; }

        public override string ToString()
        {
            // Column names follow collection order, giving for example "IX_A on the table dbo.T
            // for the columns Id, Name".
            var keyColumnNames = string.Join(", ", KeyColumns.Select(column => column.Name));
            return
                $"{Name} on the table {TableSchema}.{TableName} for the columns {keyColumnNames}";
        }

        /// <summary>
        /// Excluded from row mapping; IndexLoader fills it from a second query in key order, and
        /// ToString lists it.
        /// </summary>
        [Ignore] public ICollection<KeyColumn> KeyColumns { get; } = new List<KeyColumn>();
    }
}
