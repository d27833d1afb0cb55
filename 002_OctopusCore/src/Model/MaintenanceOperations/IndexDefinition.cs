/*
 * Identifies a database index by its table and index name, with value equality so that rebuild
 * records can be looked up by definition. Equals and GetHashCode both use Table and IndexName.
 * ToString writes the table followed by the bracketed index name, and DeepClone copies the table
 * as well.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.SqlMaintenance;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.MaintenanceOperations
{
    public class IndexDefinition : IEquatable<IndexDefinition>, IDeepCloneable<IndexDefinition>
    {
        /// <summary>
        /// Parameterless for JSON deserialization; Table and IndexName stay null until they are
        /// assigned.
        /// </summary>
        [JsonConstructor]
        protected IndexDefinition()
        {
        }

        public IndexDefinition(DatabaseTable table, string indexName)
        {
            Table = table;
            IndexName = indexName;
        }

        public DatabaseTable Table { get; private set; }
        public string IndexName { get; private set; }
        public string TableName => Table.TableName;
        public string SchemaName => Table.Schema;

        public override string ToString()
        {
            return $"{Table}.[{IndexName}]";
        }

        public bool Equals(IndexDefinition? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // IndexName is compared with ordinal, case-sensitive string equality, and Table with
            // its own Equals.
            return Table.Equals(other.Table) && IndexName == other.IndexName;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as IndexDefinition);
        }

        public override int GetHashCode()
        {
            // Combines the same two values that Equals compares, so equal definitions produce
            // equal hashes.
            return HashCode.Combine(Table, IndexName);
        }

        public IndexDefinition DeepClone() => new()
        {
            Table = Table.DeepClone(),
            IndexName = IndexName
        };
    }
}
