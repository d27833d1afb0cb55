/*
 * Lets EF store RunbookIdentifier values as strings. Only RunbookDatabaseId can be written, and
 * every string read back becomes a RunbookDatabaseId.
 */
using System;
using Octopus.Core.Model.Projects;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class RunbookIdentifierValueConverter : ValueConverter<RunbookIdentifier, string>
{
    public RunbookIdentifierValueConverter() : base(v => WriteDatabase(v), v => ReadDatabase(v))
    {
    }

    static string WriteDatabase(RunbookIdentifier identifier)
    {
        // Any other identifier subtype throws InvalidOperationException naming its runtime type,
        // which stops the save.
        return identifier switch
        {
            RunbookDatabaseId databaseId => databaseId.Value,
            _ => throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.")
        };
    }

    static RunbookIdentifier ReadDatabase(string value)
    {
        // The stored string is wrapped as it is, without validation.
        return new RunbookDatabaseId(value);
    }
}
