/*
 * EF Core converter that stores a TemplatedProjectValues identifier as its plain string; reading
 * always produces a database id.
 */
using System;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Octopus.Core.Model.Projects
{
    public class TemplatedProjectValuesIdentifierValueConverter : ValueConverter<TemplatedProjectValuesIdentifier, string>
    {
        public TemplatedProjectValuesIdentifierValueConverter() : base(v => WriteDatabase(v), v => ReadDatabase(v))
        {
        }

        static TemplatedProjectValuesIdentifier ReadDatabase(string value)
        {
            return new TemplatedProjectValuesDatabaseId(value);
        }

        static string WriteDatabase(TemplatedProjectValuesIdentifier identifier)
        {
            // Only database ids can be written; any other kind, such as a git id, throws.
            return identifier switch
            {
                TemplatedProjectValuesDatabaseId db => db.Value,
                _ => throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.")
            };
        }
    }
}
