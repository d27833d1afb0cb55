/*
 * Reads the current schema through a database context and the expected schema, both as sets of
 * strings, and reads the database collation.
 */
using System.Collections.Generic;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.RelationalStorage
{
    public interface ISchema
    {
        HashSet<string> GetCurrentSchema(OctopusDbContext dbContext);
        HashSet<string> GetExpectedSchema();
        string GetDatabaseCollation(OctopusDbContext dbContext);
    }
}
