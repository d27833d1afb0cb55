/*
 * A singleton document that holds the schema version Migrator has reached.
 */
namespace Octopus.Core.Model
{
    public class SchemaVersionStamp
    {
        public static string SingletonId = "schemaversionstamp-global";

        public int CurrentVersion { get; set; }
    }
}
