/*
 * Names a SQL table by schema and table name for maintenance work. It can be serialized with
 * Newtonsoft.Json, deep-cloned, and compared by value.
 */
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.SqlMaintenance
{
    public class DatabaseTable : IEquatable<DatabaseTable>, IDeepCloneable<DatabaseTable>
    {
        public string Schema { get; private set; } = string.Empty;
        public string TableName { get; private set; } = string.Empty;

        /// <summary>
        /// Used by Newtonsoft.Json when deserializing; the private setters are then filled from the
        /// JSON.
        /// </summary>
        [JsonConstructor]
        protected DatabaseTable() { }

        public DatabaseTable(string schema, string tableName)
        {
            Schema = schema;
            TableName = tableName;
        }

        /// <summary>
        /// Wraps each part in square brackets for use in SQL text, so schema "dbo" and table
        /// "Users" give "[dbo].[Users]".
        /// </summary>
        public override string ToString()
        {
            return $"[{Schema}].[{TableName}]";
        }

        /// <summary>
        /// Two tables are equal when both strings match exactly, which is an ordinal,
        /// case-sensitive comparison. GetHashCode combines the same two fields, so equal tables
        /// hash alike.
        /// </summary>
        public bool Equals(DatabaseTable? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Schema == other.Schema && TableName == other.TableName;
        }

        public override bool Equals(object? obj) => Equals(obj as DatabaseTable);

        public override int GetHashCode() => HashCode.Combine(Schema, TableName);

        /// <summary>
        /// Strings are immutable, so copying the references gives an independent copy. The object
        /// initializer can reach the private setters because it runs inside the class.
        /// </summary>
        public DatabaseTable DeepClone()
        {
            return new DatabaseTable
            {
                Schema = Schema,
                TableName = TableName,
            };
        }
    }
}
