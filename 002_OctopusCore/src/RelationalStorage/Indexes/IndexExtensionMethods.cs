/*
 * Turns an Index into CREATE and DROP INDEX statements for SQL Server. Also supplies the
 * reflected, ordered property list that IndexLoader uses to map query rows onto Index and
 * KeyColumn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;


namespace Octopus.Core.RelationalStorage.Indexes
{
    public static class IndexExtensionMethods
    {
        private static string OnOrOff(bool condition)
        {
            return condition ? "ON" : "OFF";
        }

        /// <summary>
        /// Builds the statement over three lines: CREATE UNIQUE NONCLUSTERED INDEX [IX_A] ON
        /// [dbo].[T], then ( with [Id] ASC, [Name] DESC, then ) WITH (...) holding every option on
        /// one line.
        /// </summary>
        public static string ScriptCreation(this Index index)
        {
            var creationScript = new StringBuilder();
            creationScript
                .AppendLine($"CREATE {(index.IsUnique ? "UNIQUE " : string.Empty)}{index.TypeDescription} INDEX [{index.Name}] ON [{index.TableSchema}].[{index.TableName}]");
            creationScript.AppendLine("(");

            var keyColumns = string.Join(", ",
                index.KeyColumns.Select(k => ("[" + k.Name + "] " + (k.IsDescending ? "DESC" : "ASC"))));
            creationScript.AppendLine(keyColumns);

            creationScript.Append(") WITH (");
            creationScript.Append($"PAD_INDEX = {OnOrOff(index.IsPadded)}, ");
            creationScript.Append($"STATISTICS_NORECOMPUTE = {OnOrOff(index.StatisticsNoRecompute)}, ");

            // These three options are always written as OFF; they are not stored on Index.
            creationScript.Append("SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ");

            creationScript.Append($"ALLOW_ROW_LOCKS = {OnOrOff(index.AllowRowLocks)}, ");
            creationScript.Append($"ALLOW_PAGE_LOCKS = {OnOrOff(index.AllowPageLocks)}, ");

            // A stored fill factor of 0 is written as 100, so 0 gives FILLFACTOR = 100 while 80
            // stays 80.
            creationScript.Append($"FILLFACTOR = {(index.IndexFillFactor != 0 ? index.IndexFillFactor : 100)}, ");

            creationScript.Append($"IGNORE_DUP_KEY = {OnOrOff(index.IgnoreDupeKey)}");
            creationScript.Append(")");

            return creationScript.ToString();
        }

        public static string ScriptDeletion(this Index index)
        {
            return $"DROP INDEX [{index.Name}] ON [{index.TableSchema}].[{index.TableName}];";
        }

        public static IEnumerable<PropertyInfo> OrderedSerializableProperties(this Index index)
            => OrderedSerializableProperties<Index>();

        public static IEnumerable<PropertyInfo> OrderedSerializableProperties(this KeyColumn keyColumn)
            => OrderedSerializableProperties<KeyColumn>();

        /// <summary>
        /// Takes the public properties of T, drops those marked [Ignore], and sorts by their
        /// OrderAttribute. That attribute compares declaration line numbers, so the result follows
        /// source order.
        /// </summary>
        static IEnumerable<PropertyInfo> OrderedSerializableProperties<T>()
            => typeof(T).GetProperties()
                .Where(property => !property.GetCustomAttributes(typeof(IgnoreAttribute), inherit: false).Any())
                .OrderBy(property => property.GetCustomAttributes(typeof(OrderAttribute), inherit: false).SingleOrDefault()
                                     as OrderAttribute)
                .Select(property => property);
    }
}
