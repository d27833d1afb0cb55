/*
 * Generates T-SQL text that creates or drops a SQL Server index from an Index description. It also
 * lists the properties of Index and KeyColumn in a stable order by reflection. ScriptCreation
 * builds a multi-line CREATE statement with the key columns and a WITH option list, and
 * ScriptDeletion returns a single DROP statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Octopus.Core.RelationalStorage.Indexes
{
    public static class IndexExtensions
    {
        public static string ScriptCreation(this Index index)
        {
            var sb = new StringBuilder();

            // UNIQUE is written only when IsUnique is set, and TypeDescription goes in verbatim
            // before INDEX. If TypeDescription were NONCLUSTERED, this gives "CREATE UNIQUE
            // NONCLUSTERED INDEX [IX_A] ON [dbo].[T]".
            sb.AppendLine("CREATE " + (index.IsUnique ? "UNIQUE " : string.Empty) + index.TypeDescription + " INDEX [" + index.Name + "] ON [" + index.TableSchema + "].[" + index.TableName + "]");
            sb.AppendLine("(");

            // Each key column becomes "[Name] ASC" or "[Name] DESC", joined with commas in
            // KeyColumns order, which is the key order of the index.
            var keyColumns = string.Join(", ", index.KeyColumns.Select(k => "[" + k.Name + "] " + (k.IsDescending ? "DESC" : "ASC")));
            sb.AppendLine(keyColumns);

            sb.Append(") WITH (");

            sb.Append("PAD_INDEX = " + OnOrOff(index.IsPadded) + ", ");
            sb.Append("STATISTICS_NORECOMPUTE = " + OnOrOff(index.StatisticsNoRecompute) + ", ");
            // These three options are fixed and do not depend on any Index value.
            sb.Append("SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ");
            sb.Append("ALLOW_ROW_LOCKS = " + OnOrOff(index.AllowRowLocks) + ", ");
            sb.Append("ALLOW_PAGE_LOCKS = " + OnOrOff(index.AllowPageLocks) + ", ");
            // A stored fill factor of 0 is written as 100; SQL Server treats 0 and 100 alike, so
            // the script always states an explicit value.
            sb.Append($"FILLFACTOR = {(index.IndexFillFactor == 0 ? 100 : index.IndexFillFactor)}, ");
            sb.Append("IGNORE_DUP_KEY = " + OnOrOff(index.IgnoreDupeKey));

            sb.Append(")");

            return sb.ToString();
        }

        public static string ScriptDeletion(this Index index)
        {
            return "DROP INDEX [" + index.Name + "] ON [" + index.TableSchema + "].[" + index.TableName + "];";
        }

        public static IEnumerable<PropertyInfo> OrderedSerializableProperties(this Index index)
        {
            return OrderedSerializableProperties<Index>();
        }

        public static IEnumerable<PropertyInfo> OrderedSerializableProperties(this KeyColumn keyColumn)
        {
            return OrderedSerializableProperties<KeyColumn>();
        }

        /// <summary>
        /// Properties with IgnoreAttribute are dropped and the rest are sorted by their
        /// OrderAttribute instance, using the default comparer for that type. A property without
        /// the attribute sorts with a null key, ahead of attributed ones, and SingleOrDefault
        /// throws if a property carries more than one. The query is lazy, so the reflection reruns
        /// on each enumeration.
        /// </summary>
        static IEnumerable<PropertyInfo> OrderedSerializableProperties<T>()
        {
            return typeof(T)
                .GetProperties()
                .Where(property => !property.GetCustomAttributes(typeof(IgnoreAttribute), false).Any())
                .OrderBy(property => property.GetCustomAttributes(typeof(OrderAttribute), false).SingleOrDefault() as OrderAttribute)
                .Select(property => property);
        }

        static string OnOrOff(bool condition)
        {
            return condition ? "ON" : "OFF";
        }
    }
}
