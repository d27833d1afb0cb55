using System;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Octopus.Core.Model.Projects
{
    public class RunbookProcessIdentifierValueConverter : ValueConverter<RunbookProcessIdentifier, string>
    {
        /// <summary>
        /// Both directions are plain strings, so a round trip keeps the exact id text.
        /// </summary>
        public RunbookProcessIdentifierValueConverter() : base(v => WriteDatabase(v), v => ReadDatabase(v))
        {
        }

        /// <summary>
        /// Git-stored processes have no row, so any non-database identifier fails here rather than
        /// being written with a misleading key.
        /// </summary>
        static string WriteDatabase(RunbookProcessIdentifier identifier)
        {
            return identifier switch
            {
                RunbookProcessDatabaseId id => id.Value,
                _ => throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.")
            };
        }

        static RunbookProcessIdentifier ReadDatabase(string value)
        {
            // The identifier column is only used to store RunbookProcessDatabaseId values, so we can safely assume that the value is a RunbookProcessDatabaseId.
            return new RunbookProcessDatabaseId(value);
        }
    }
}
